// Example program: one scene on the engine stand-in with the PathCreation examples (GeneratePathExample,
// PathFollower, PathPlacer, PathSpawner) and each loose component of src (Rotate, DestroyinSeconds, DissolveText,
// Flash, WeaponPickup, MeshAnimationController + AnimatedMesh). It does the scene author's part (objects, inspector
// fields, moving the walker, setting hurt and health) and the editor's part (PathPlacer.TriggerUpdate), runs 6
// simulated seconds at 64 frames a second and prints what each component did, with what its code should give.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using PathCreation;
using PathCreation.Examples;
using UnityEngine;

public static class Program
{
    const float Dt = 1f / 64; // exact in binary, so simulated times add up without rounding

    public static void Main()
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Time.fixedDeltaTime = Dt; // project setting: one physics step a frame

        // A closed path generated at Start from four waypoints, and a follower on it.
        var pathObject = new GameObject("Path");
        PathCreator path = pathObject.AddComponent<PathCreator>();
        pathObject.AddComponent<GeneratePathExample>().waypoints = new[] { Point(4, 0, 0), Point(0, 0, 4), Point(-4, 0, 0), Point(0, 0, -4) };
        var follower = new GameObject("Follower").AddComponent<PathFollower>();
        follower.pathCreator = path;

        // A PathPlacer; its editor calls TriggerUpdate whenever the path changes (autoUpdate).
        var placer = new GameObject("Placer").AddComponent<PathPlacer>();
        placer.pathCreator = path;
        placer.prefab = EngineLoop.CreatePrefab("Marker");
        placer.holder = new GameObject("Markers");
        path.pathUpdated += () => { if (placer.autoUpdate) placer.TriggerUpdate(); };

        // A PathSpawner copying an open three-point path and a follower (2 m/s, Reverse) to two spawn points.
        var spawner = new GameObject("Spawner").AddComponent<PathSpawner>();
        spawner.pathPrefab = EngineLoop.CreatePrefab("Path Prefab").AddComponent<PathCreator>();
        spawner.pathPrefab.bezierPath = new BezierPath(new[] { Point(0, 0, 0), Point(3, 0, 0), Point(6, 0, 3) }, false, PathSpace.xyz);
        spawner.followerPrefab = EngineLoop.CreatePrefab("Follower Prefab").AddComponent<PathFollower>();
        spawner.followerPrefab.speed = 2;
        spawner.followerPrefab.endOfPathInstruction = EndOfPathInstruction.Reverse;
        spawner.spawnPoints = new[] { Point(20, 0, 0), Point(20, 0, 10) };
        spawner.spawnPoints[1].rotation = Quaternion.Euler(0, 90, 0);

        var rotate = new GameObject("Rotor").AddComponent<Rotate>();
        rotate.speed = 30;
        new GameObject("Doomed").AddComponent<DestroyinSeconds>().Seconds = 1.5f;

        // DissolveText: its own renderer (found in Start), two more on its letters, and a fireball.
        var title = new GameObject("Title");
        title.AddComponent<MeshRenderer>().sharedMaterial = Mat("Dissolve");
        var dissolve = title.AddComponent<DissolveText>();
        dissolve.rend2 = Child(title.transform, "Letters 2", Mat("Dissolve"));
        dissolve.rend3 = Child(title.transform, "Letters 3", Mat("Dissolve"));
        dissolve.Fireball = new GameObject("Fireball");
        dissolve.rate = 0.05f;

        // Flash over two child renderers, one with two material slots.
        var flash = new GameObject("Flasher").AddComponent<Flash>();
        flash.redMaterial = Mat("Red");
        flash.whiteMaterial = Mat("White");
        MeshRenderer body = Child(flash.transform, "Body", Mat("Skin")), visor = Child(flash.transform, "Visor", Mat("Metal"), Mat("Glass"));

        // WeaponPickup: the ray gun shows, three guns are hidden, all tagged "Gun".
        GameObject[] guns = { Gun("Ray Gun", true), Gun("Gun 1", false), Gun("Gun 2", false), Gun("Gun 3", false) };
        var pickup = new GameObject("Pickup").AddComponent<WeaponPickup>();
        pickup.transform.position = new Vector3(0, 1, 8);
        pickup.powerUp = 1;
        pickup.RotationSpeed = 90;
        pickup.Sparkles = EngineLoop.CreatePrefab("Sparkles");
        (pickup.Gun1, pickup.Gun2, pickup.Gun3) = (guns[1], guns[2], guns[3]);

        // A walker: AnimatedMesh with Idle (2 meshes) and Walk (4 meshes) at 10 fps, chosen by MeshAnimationController.
        var clips = ScriptableObject.CreateInstance<AnimatedMeshScriptableObject>();
        clips.AnimationFPS = 10;
        clips.Animations.Add(Clip("Idle", 2));
        clips.Animations.Add(Clip("Walk", 4));
        var walker = new GameObject("Walker");
        MeshFilter walkerMesh = walker.AddComponent<MeshFilter>();
        AnimatedMesh anim = walker.AddComponent<AnimatedMesh>();
        anim.AnimationSO = clips;
        walker.AddComponent<MeshAnimationController>();

        Log($"DestroyinSeconds (Seconds 1.5) and DissolveText (Destroy after 2.5) start counting at their first Update, t={Dt:0.000}");
        bool doomedGone = false, titleGone = false;
        List<PathFollower> spawned = null;
        for (int frame = 1; frame <= 6 * 64; frame++)
        {
            // The walker's own motion: still for 1 s, 1.5 m/s until 3 s, 4 m/s until 4.5 s, then still.
            float walk = frame <= 64 ? 0 : frame <= 192 ? 1.5f : frame <= 288 ? 4 : 0;
            walker.transform.position += new Vector3(walk * Dt, 0, 0);
            if (frame == 128) flash.hurt = true;
            if (frame == 192) pickup.health = 0;
            EngineLoop.Frame(Dt);

            if (frame == 1)
            {
                Log($"GeneratePathExample: closed path through 4 waypoints, length {path.path.length:0.000}");
                Markers(placer);
                placer.spacing = 2; // edited in the inspector; the editor calls TriggerUpdate
                placer.TriggerUpdate();
                Markers(placer);
                spawned = UnityEngine.Object.FindObjectsOfType<PathFollower>().Where(f => f != follower).OrderBy(f => f.transform.position.z).ToList();
                Log($"PathSpawner: {spawned.Count} followers on copies of the path at " + string.Join(", ", spawned.Select(f => Pos(f.pathCreator))));
            }
            if (frame >= 127 && frame <= 131)
                Log($"Flash{(frame == 128 ? " (hurt set)" : "")}: Body [{Names(body)}], Visor [{Names(visor)}]");
            if (frame == 191 || frame == 192)
                Log($"WeaponPickup{(frame == 192 ? " (health set to 0)" : "")}: {(pickup == null ? "gone" : $"yaw {pickup.transform.eulerAngles.y:0.0} (90t)")}, " +
                    $"showing {string.Join(", ", guns.Where(g => g.activeSelf).Select(g => g.name))}, " +
                    $"sparkles at [{string.Join(" ", UnityEngine.Object.FindObjectsOfType<Transform>().Where(x => x.name == "Sparkles(Clone)").Select(Pos))}]");
            if (!doomedGone && (doomedGone = GameObject.Find("Doomed") == null)) Log("DestroyinSeconds: object gone");
            if (!titleGone && (titleGone = title == null)) Log($"DissolveText: title gone, fireball left at scale {dissolve.Fireball.transform.localScale.x:0.000}");
            if (frame % 64 != 0) continue;

            float t = Time.time, loop = path.path.length, open = spawned[0].pathCreator.path.length;
            Log($"PathFollower (5 m/s, Loop): {path.path.GetClosestDistanceAlongPath(follower.transform.position):0.000} along, at {Pos(follower)} " +
                $"(5t mod {loop:0.000} = {Mathf.Repeat(5 * t, loop):0.000})");
            Log($"PathSpawner followers: {string.Join(", ", spawned.Select(f => f.pathCreator.path.GetClosestDistanceAlongPath(f.transform.position).ToString("0.000")))} along " +
                $"(2t ping-ponged on {open:0.000} = {Mathf.PingPong(2 * t, open):0.000})");
            Log($"Rotate (30 deg/s): turned {Mathf.Repeat(Mathf.Atan2(-rotate.transform.forward.y, rotate.transform.forward.z) * Mathf.Rad2Deg, 360):0.0} deg about X (30t)");
            if (title != null)
                Log($"DissolveText: _time {ShaderTime(title.transform)} / {ShaderTime(dissolve.rend2)} / {ShaderTime(dissolve.rend3)} (t / max(0.5-t, -0.2) twice), " +
                    $"fireball scale {dissolve.Fireball.transform.localScale.x:0.000} (1 + 0.05 Dt n(n+1)/2 = {1 + 0.05f * Dt * frame * (frame + 1) / 2:0.000})");
            float speed = (float)typeof(AnimatedMesh).GetField("animationSpeed", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(anim);
            Log($"MeshAnimationController: walker at {walk} m/s shows {walkerMesh.sharedMesh.name} at speed {speed:0.00} " +
                $"({(walk > 0 ? $"Walk at {walk}/2" : "Idle at 0.5")})");
        }
    }

    static void Log(string line) => Console.WriteLine($"t={UnityEngine.Time.time:0.000}  {line}");

    static void Markers(PathPlacer placer)
    {
        Transform holder = placer.holder.transform;
        var along = Enumerable.Range(0, holder.childCount).Select(i => placer.pathCreator.path.GetClosestDistanceAlongPath(holder.GetChild(i).position));
        Log($"PathPlacer (spacing {placer.spacing}): {holder.childCount} markers at {string.Join(" ", along.Select(d => d.ToString("0.00")))} along the path");
    }

    static Transform Point(float x, float y, float z)
    {
        var go = new GameObject("Point");
        go.transform.position = new Vector3(x, y, z);
        return go.transform;
    }

    static Material Mat(string name) => new Material(Shader.Find("Standard")) { name = name };

    static MeshRenderer Child(Transform parent, string name, params Material[] materials)
    {
        var r = new GameObject(name).AddComponent<MeshRenderer>();
        r.transform.SetParent(parent, false);
        r.sharedMaterials = materials;
        return r;
    }

    static GameObject Gun(string name, bool shown)
    {
        var go = new GameObject(name) { tag = "Gun" };
        go.SetActive(shown);
        return go;
    }

    static AnimatedMeshScriptableObject.Animation Clip(string name, int frames) => new AnimatedMeshScriptableObject.Animation
    { Name = name, Meshes = Enumerable.Range(0, frames).Select(i => new Mesh { name = name + i }).ToList() };

    static string Names(Renderer r) => string.Join(", ", r.sharedMaterials.Select(m => m.name));

    static string ShaderTime(Component r) => r.GetComponent<Renderer>().material.GetFloat("_time").ToString("0.000");

    static string Pos(Component c) => $"({c.transform.position.x:0.00}, {c.transform.position.y:0.00}, {c.transform.position.z:0.00})";
}
