// Example program: one scene on the engine stand-in with the PathCreation examples (GeneratePathExample,
// PathFollower, PathPlacer, PathSpawner) and each loose component of src (Rotate, DestroyinSeconds, DissolveText,
// Flash, WeaponPickup, MeshAnimationController + AnimatedMesh). It does the scene author's part (objects, inspector
// fields, moving the walker, setting hurt and health) and the editor's part (PathPlacer.TriggerUpdate), runs 6
// simulated seconds at 64 frames per second (a frame time exact in binary, so times add up without rounding) and
// prints what each component did next to what its code should give.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using PathCreation;
using PathCreation.Examples;
using UnityEngine;

public static class Program
{
    const float Fps = 64f;
    const float Dt = 1f / Fps;
    const int Frames = 384; // 6 s

    static int F(float seconds) => (int)Math.Round(seconds * Fps);

    static readonly List<string> followerLog = new List<string>();
    static readonly List<string> spawnerLog = new List<string>();
    static readonly List<string> rotateLog = new List<string>();
    static readonly List<string> destroyLog = new List<string>();
    static readonly List<string> dissolveLog = new List<string>();
    static readonly List<string> flashLog = new List<string>();
    static readonly List<string> pickupLog = new List<string>();
    static readonly List<string> walkerLog = new List<string>();

    public static int Main()
    {
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        // Project setting: one physics step per frame, so the walker's per-step speed is its real speed.
        Time.fixedDeltaTime = Dt;

        // --- Path: a closed loop through four waypoints, generated at Start by GeneratePathExample. ---
        var pathObject = new GameObject("Path");
        PathCreator creator = pathObject.AddComponent<PathCreator>();
        var generator = pathObject.AddComponent<GeneratePathExample>();
        generator.waypoints = new[]
        {
            Waypoint("Waypoint 0", 4, 0, 0), Waypoint("Waypoint 1", 0, 0, 4),
            Waypoint("Waypoint 2", -4, 0, 0), Waypoint("Waypoint 3", 0, 0, -4)
        };
        generator.closedLoop = true;

        // Follower starts on the first waypoint, so resyncing on the new path puts it at distance 0.
        var followerObject = new GameObject("Follower");
        followerObject.transform.position = new Vector3(4, 0, 0);
        var follower = followerObject.AddComponent<PathFollower>();
        follower.pathCreator = creator;
        follower.speed = 5;
        follower.endOfPathInstruction = EndOfPathInstruction.Loop;

        // --- PathPlacer, with what its editor does: TriggerUpdate whenever the path changes (autoUpdate). ---
        var marker = new GameObject("Marker");
        var holder = new GameObject("Markers");
        var placer = new GameObject("Placer").AddComponent<PathPlacer>();
        placer.pathCreator = creator;
        placer.prefab = marker;
        placer.holder = holder;
        placer.spacing = 3;
        creator.pathUpdated += () => { if (placer.autoUpdate) placer.TriggerUpdate(); };

        // --- PathSpawner: a path prefab (open, three points) and a follower prefab, copied to two spawn points. ---
        var pathPrefab = new GameObject("Path Prefab").AddComponent<PathCreator>();
        Transform[] prefabPoints = { Waypoint("P0", 0, 0, 0), Waypoint("P1", 3, 0, 0), Waypoint("P2", 6, 0, 3) };
        pathPrefab.bezierPath = new BezierPath(prefabPoints, false, PathSpace.xyz);
        var followerPrefab = new GameObject("Follower Prefab").AddComponent<PathFollower>();
        followerPrefab.speed = 2;
        followerPrefab.endOfPathInstruction = EndOfPathInstruction.Reverse;
        var spawner = new GameObject("Spawner").AddComponent<PathSpawner>();
        spawner.pathPrefab = pathPrefab;
        spawner.followerPrefab = followerPrefab;
        Transform spawnA = Waypoint("Spawn A", 20, 0, 0);
        Transform spawnB = Waypoint("Spawn B", 20, 0, 10);
        spawnB.rotation = Quaternion.Euler(0, 90, 0);
        spawner.spawnPoints = new[] { spawnA, spawnB };

        // --- Rotate ---
        var rotate = new GameObject("Rotor").AddComponent<Rotate>();
        rotate.speed = 30;

        // --- DestroyinSeconds ---
        var doomed = new GameObject("Doomed").AddComponent<DestroyinSeconds>();
        doomed.Seconds = 1.5f;
        GameObject doomedObject = doomed.gameObject;

        // --- DissolveText: its own renderer (found in Start), two more renderers and a separate fireball. ---
        var dissolveObject = new GameObject("Title");
        dissolveObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Dissolve 1" };
        var letters2 = new GameObject("Letters 2").AddComponent<MeshRenderer>();
        letters2.sharedMaterial = new Material(Shader.Find("Standard")) { name = "Dissolve 2" };
        var letters3 = new GameObject("Letters 3").AddComponent<MeshRenderer>();
        letters3.sharedMaterial = new Material(Shader.Find("Standard")) { name = "Dissolve 3" };
        var fireball = new GameObject("Fireball");
        var dissolve = dissolveObject.AddComponent<DissolveText>();
        dissolve.Fireball = fireball;
        dissolve.rend2 = letters2;
        dissolve.rend3 = letters3;
        dissolve.rate = 0.05f;

        // --- Flash: two child renderers, one with two material slots. ---
        var flashObject = new GameObject("Flasher");
        var body = new GameObject("Body").AddComponent<MeshRenderer>();
        body.transform.SetParent(flashObject.transform, false);
        body.sharedMaterials = new[] { NamedMaterial("Skin") };
        var visor = new GameObject("Visor").AddComponent<MeshRenderer>();
        visor.transform.SetParent(flashObject.transform, false);
        visor.sharedMaterials = new[] { NamedMaterial("Metal"), NamedMaterial("Glass") };
        var flash = flashObject.AddComponent<Flash>();
        flash.redMaterial = NamedMaterial("Red");
        flash.whiteMaterial = NamedMaterial("White");

        // --- WeaponPickup: the shown ray gun and three hidden guns, all tagged "Gun". ---
        var rayGun = Gun("Ray Gun", true);
        var gun1 = Gun("Gun 1", false);
        var gun2 = Gun("Gun 2", false);
        var gun3 = Gun("Gun 3", false);
        var sparkles = new GameObject("Sparkles");
        var pickup = new GameObject("Pickup").AddComponent<WeaponPickup>();
        pickup.transform.position = new Vector3(0, 1, 8);
        pickup.powerUp = 1;
        pickup.RotationSpeed = 90;
        pickup.Sparkles = sparkles;
        pickup.Gun1 = gun1;
        pickup.Gun2 = gun2;
        pickup.Gun3 = gun3;
        GameObject pickupObject = pickup.gameObject;

        // --- Walker: AnimatedMesh playing an AnimatedMeshScriptableObject, chosen by MeshAnimationController. ---
        var clips = ScriptableObject.CreateInstance<AnimatedMeshScriptableObject>();
        clips.AnimationFPS = 10;
        clips.Animations.Add(Clip("Idle", 2));
        clips.Animations.Add(Clip("Walk", 4));
        var walker = new GameObject("Walker");
        walker.AddComponent<MeshFilter>();
        walker.AddComponent<AnimatedMesh>().AnimationSO = clips;
        walker.AddComponent<MeshAnimationController>();
        MeshFilter walkerMesh = walker.GetComponent<MeshFilter>();
        AnimatedMesh walkerAnim = walker.GetComponent<AnimatedMesh>();

        // --- Frame loop ---
        float walkerX = 0;
        float doomedGone = -1, dissolveGone = -1;
        int firstSpawnMove = -1;
        var spawned = new List<PathFollower>();
        for (int frame = 1; frame <= Frames; frame++)
        {
            // The walker's own motion (what a character controller would do): still, 1.5 m/s, 4 m/s, still.
            float walkSpeed = frame <= F(1) ? 0 : frame <= F(3) ? 1.5f : frame <= F(4.5f) ? 4f : 0;
            walkerX += walkSpeed * Dt;
            walker.transform.position = new Vector3(walkerX, 0, -8);
            if (frame == F(2)) flash.hurt = true;
            if (frame == F(3))
            {
                pickupLog.Add($"t={Time.time:0.00}: before: spin yaw {pickup.transform.eulerAngles.y:0.0} deg " +
                    $"(90 deg/s x {Time.time:0.00} s = {Mod360(90 * Time.time):0.0}); {GunState(rayGun, gun1, gun2, gun3)}; health set to 0");
                pickup.health = 0;
            }

            EngineLoop.Frame(Dt);
            float t = Time.time;

            if (frame == 1)
            {
                PathReport(creator, holder, placer, follower);
                spawned = UnityEngine.Object.FindObjectsOfType<PathFollower>()
                    .Where(f => f != follower && f != followerPrefab).OrderBy(f => f.transform.position.z).ToList();
            }
            if (firstSpawnMove < 0 && spawned.Count > 0 && spawned[0].transform.position != Vector3.zero) firstSpawnMove = frame;
            if (frame % F(0.5f) == 0)
            {
                SampleFollower(creator, follower, t);
                SampleSpawned(spawned, t);
                float angle = Mod360(Mathf.Atan2(-rotate.transform.forward.y, rotate.transform.forward.z) * Mathf.Rad2Deg);
                rotateLog.Add($"t={t:0.00}: angle about local X {angle:0.0} deg (30 deg/s x {t:0.00} s = {Mod360(30 * t):0.0})");
                if (dissolveObject != null)
                {
                    // After N frames the scale is 1 + rate*Dt*N(N+1)/2: speed = elapsed*rate is added every frame.
                    float expect = 1 + 0.05f * Dt * frame * (frame + 1) / 2;
                    dissolveLog.Add($"t={t:0.000}: fireball scale {fireball.transform.localScale.x:0.000} (expected {expect:0.000}); " +
                        $"_time {TimeOf(dissolveObject.GetComponent<Renderer>())} / {TimeOf(letters2)} / {TimeOf(letters3)} " +
                        $"(expected {t:0.000} / {Mathf.Max(0.5f - t, -0.2f):0.000} / {Mathf.Max(0.5f - t, -0.2f):0.000})");
                }
                string expectClip = walkSpeed > 0 ? $"Walk at clamp({walkSpeed:0.0}/2, 0.5, 5) = {Mathf.Clamp(walkSpeed / 2, 0.5f, 5f):0.00}" : "Idle at 0.50";
                walkerLog.Add($"t={t:0.00}: moving {walkSpeed:0.0} m/s -> clip {Field(walkerAnim, "currentAnimation", "Name")}, " +
                    $"speed {Field(walkerAnim, "animationSpeed"):0.00}, showing mesh {walkerMesh.sharedMesh?.name} (expected {expectClip})");
            }
            if (frame >= F(2) - 1 && frame <= F(2) + 4)
            {
                flashLog.Add($"frame {frame} (t={t:0.00}){(frame == F(2) ? ", hurt set" : "")}: Body [{Names(body)}], Visor [{Names(visor)}], hurt={flash.hurt}");
            }
            if (frame == F(3))
            {
                pickupLog.Add($"t={t:0.00}: after: pickup {(pickupObject == null ? "destroyed" : "still there")}; {GunState(rayGun, gun1, gun2, gun3)}; " +
                    $"sparkle copies {UnityEngine.Object.FindObjectsOfType<Transform>().Count(x => x.name == "Sparkles(Clone)")} at {Position(UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(x => x.name == "Sparkles(Clone)"))}");
            }
            if (doomedGone < 0 && doomedObject == null) doomedGone = t;
            if (dissolveGone < 0 && dissolveObject == null) dissolveGone = t;
        }

        destroyLog.Add($"Seconds = 1.5: first Update at t={Dt:0.000}, so due at t={Dt + 1.5f:0.000}; gone after the frame at t={doomedGone:0.000}");
        dissolveLog.Add($"Destroy(gameObject, 2.5) first called at t={Dt:0.000}, so due at t={Dt + 2.5f:0.000}; gone after the frame at t={dissolveGone:0.000}; " +
            $"fireball left at scale {fireball.transform.localScale.x:0.000}");

        Print("PathFollower (speed 5, Loop) on the generated closed path", followerLog);
        Print($"PathSpawner (2 spawn points; followers at 2 m/s with Reverse; first moved in frame {firstSpawnMove})", spawnerLog);
        Print("Rotate (speed 30)", rotateLog);
        Print("DestroyinSeconds", destroyLog);
        Print("DissolveText (rate 0.05)", dissolveLog);
        Print($"Flash (hurt set at t=2.00; steps of 0.01 s, frames of {Dt:0.0000} s; Start read rend.materials, which makes '(Instance)' copies)", flashLog);
        Print("WeaponPickup (powerUp 1, RotationSpeed 90)", pickupLog);
        Print("MeshAnimationController + AnimatedMesh (Idle 2 frames, Walk 4 frames, 10 fps; maxWalkSpeed 2)", walkerLog);
        return 0;
    }

    // What the generated path and the placer gave after the first frame; then the editor's spacing change.
    static void PathReport(PathCreator creator, GameObject holder, PathPlacer placer, PathFollower follower)
    {
        VertexPath path = creator.path;
        var lines = new List<string>
        {
            $"generated closed path through (4,0,0) (0,0,4) (-4,0,0) (0,0,-4): length {path.length:0.000}",
            $"follower resynced to distance {path.GetClosestDistanceAlongPath(new Vector3(4, 0, 0)):0.000} (it stood on the first waypoint)"
        };
        lines.Add(PlacerLine(path, holder, 3));
        placer.spacing = 2;
        placer.TriggerUpdate(); // the editor, after the spacing is edited in the inspector
        lines.Add(PlacerLine(path, holder, 2));
        Print("GeneratePathExample + PathPlacer (TriggerUpdate on pathUpdated, as the editor does)", lines);
    }

    static string PlacerLine(VertexPath path, GameObject holder, float spacing)
    {
        int count = holder.transform.childCount;
        var along = new List<float>();
        var gaps = new List<float>();
        for (int i = 0; i < count; i++)
        {
            along.Add(path.GetClosestDistanceAlongPath(holder.transform.GetChild(i).position));
            if (i > 0) gaps.Add(Vector3.Distance(holder.transform.GetChild(i).position, holder.transform.GetChild(i - 1).position));
        }
        return $"spacing {spacing}: {count} markers under '{holder.name}' (ceil({path.length:0.000}/{spacing}) = {Mathf.CeilToInt(path.length / spacing)}); " +
            $"at distances {string.Join(" ", along.Select(d => d.ToString("0.00")))}; straight-line gaps {gaps.Min():0.000}..{gaps.Max():0.000}";
    }

    static void SampleFollower(PathCreator creator, PathFollower follower, float t)
    {
        VertexPath path = creator.path;
        float travelled = 5 * t;
        float expect = travelled % path.length;
        Vector3 p = follower.transform.position;
        followerLog.Add($"t={t:0.00}: at {Position(follower.transform)}, yaw {follower.transform.eulerAngles.y:0.0}; " +
            $"distance along path {path.GetClosestDistanceAlongPath(p):0.000} (5 x {t:0.00} = {travelled:0.00}, mod length = {expect:0.000})" +
            (travelled >= path.length && 5 * (t - 0.5f) < path.length ? "  <- lap complete" : ""));
    }

    static void SampleSpawned(List<PathFollower> spawned, float t)
    {
        for (int i = 0; i < spawned.Count; i++)
        {
            PathFollower f = spawned[i];
            VertexPath path = f.pathCreator.path;
            spawnerLog.Add($"t={t:0.00}: follower {i} on path at {Position(f.pathCreator.transform)}: at {Position(f.transform)}, " +
                $"distance along its path {path.GetClosestDistanceAlongPath(f.transform.position):0.000} of {path.length:0.000} " +
                $"(2 x {t:0.00} = {2 * t:0.00}, ping-ponged = {PingPong(2 * t, path.length):0.000})");
        }
    }

    static Transform Waypoint(string name, float x, float y, float z)
    {
        var go = new GameObject(name);
        go.transform.position = new Vector3(x, y, z);
        return go.transform;
    }

    static GameObject Gun(string name, bool active)
    {
        var go = new GameObject(name);
        go.tag = "Gun";
        go.SetActive(active);
        return go;
    }

    static Material NamedMaterial(string name)
    {
        return new Material(Shader.Find("Standard")) { name = name };
    }

    static AnimatedMeshScriptableObject.Animation Clip(string name, int frames)
    {
        var meshes = new List<Mesh>();
        for (int i = 0; i < frames; i++) meshes.Add(new Mesh { name = name + i });
        return new AnimatedMeshScriptableObject.Animation { Name = name, Meshes = meshes };
    }

    static string GunState(params GameObject[] guns)
    {
        return "active guns: " + string.Join(", ", guns.Where(g => g.activeSelf).Select(g => g.name));
    }

    static string TimeOf(Renderer r)
    {
        return r.material.GetFloat("_time").ToString("0.000");
    }

    static string Names(Renderer r)
    {
        return string.Join(", ", r.sharedMaterials.Select(m => m == null ? "null" : m.name));
    }

    static string Position(Component c)
    {
        if (c == null) return "-";
        Vector3 p = c.transform.position;
        return $"({p.x:0.00}, {p.y:0.00}, {p.z:0.00})";
    }

    static float PingPong(float d, float length)
    {
        d %= 2 * length;
        return d > length ? 2 * length - d : d;
    }

    static float Mod360(float a)
    {
        a %= 360;
        return a < 0 ? a + 360 : a;
    }

    // AnimatedMesh keeps its clip and speed private; the example reads them to print them.
    static object Field(object target, string name, string member = null)
    {
        object value = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        return member == null ? value : value.GetType().GetField(member).GetValue(value);
    }

    static void Print(string title, List<string> lines)
    {
        Console.WriteLine("== " + title);
        foreach (string line in lines) Console.WriteLine("   " + line);
    }
}
