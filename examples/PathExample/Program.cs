// Example program: one scene on the engine stand-in with the PathCreation examples (GeneratePathExample,
// PathFollower, PathPlacer, PathSpawner) and each loose component of src (Rotate, DestroyinSeconds, DissolveText,
// Flash, WeaponPickup, MeshAnimationController + AnimatedMesh). It does the scene author's part (objects, inspector
// fields, moving the walker, setting hurt and health) and the editor's part (PathPlacer.TriggerUpdate), runs 6
// simulated seconds at 64 frames a second and prints what each component did.
using System;
using System.Globalization;
using System.Linq;
using PathCreation;
using PathCreation.Examples;
using UnityEngine;

public static class Program
{
    const float Dt = 1f / 64;

    public static void Main()
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Time.fixedDeltaTime = Dt; // project setting: one physics step a frame

        // A closed path generated at Start from four waypoints, a follower on it, and a PathPlacer
        // whose editor calls TriggerUpdate whenever the path changes.
        var pathObject = new GameObject("Path");
        PathCreator path = pathObject.AddComponent<PathCreator>();
        pathObject.AddComponent<GeneratePathExample>().waypoints = new[] { Point(4, 0, 0), Point(0, 0, 4), Point(-4, 0, 0), Point(0, 0, -4) };
        var follower = new GameObject("Follower").AddComponent<PathFollower>();
        follower.pathCreator = path;
        var placer = new GameObject("Placer").AddComponent<PathPlacer>();
        placer.pathCreator = path;
        placer.prefab = EngineLoop.CreatePrefab("Marker");
        placer.holder = new GameObject("Markers");
        path.pathUpdated += () => { if (placer.autoUpdate) placer.TriggerUpdate(); };

        // A PathSpawner copying an open path and a follower to two spawn points.
        var spawner = new GameObject("Spawner").AddComponent<PathSpawner>();
        spawner.pathPrefab = EngineLoop.CreatePrefab("Path Prefab").AddComponent<PathCreator>();
        spawner.pathPrefab.bezierPath = new BezierPath(new[] { Point(0, 0, 0), Point(3, 0, 0), Point(6, 0, 3) }, false, PathSpace.xyz);
        spawner.followerPrefab = EngineLoop.CreatePrefab("Follower Prefab").AddComponent<PathFollower>();
        spawner.spawnPoints = new[] { Point(20, 0, 0), Point(20, 0, 10) };

        var rotate = new GameObject("Rotor").AddComponent<Rotate>();
        new GameObject("Doomed").AddComponent<DestroyinSeconds>().Seconds = 1.5f;
        var title = new GameObject("Title");
        title.AddComponent<MeshRenderer>().sharedMaterial = Mat("Dissolve");
        var dissolve = title.AddComponent<DissolveText>();
        dissolve.rend2 = Child(title.transform, "Letters 2", Mat("Dissolve"));
        dissolve.rend3 = Child(title.transform, "Letters 3", Mat("Dissolve"));
        dissolve.Fireball = new GameObject("Fireball");

        var flash = new GameObject("Flasher").AddComponent<Flash>();
        flash.redMaterial = Mat("Red");
        flash.whiteMaterial = Mat("White");
        MeshRenderer body = Child(flash.transform, "Body", Mat("Skin"));

        // The ray gun shows and three more are hidden, all tagged "Gun".
        GameObject[] guns = new[] { "Ray Gun", "Gun 1", "Gun 2", "Gun 3" }.Select(name => new GameObject(name) { tag = "Gun" }).ToArray();
        foreach (GameObject hidden in guns.Skip(1)) hidden.SetActive(false);
        var pickup = new GameObject("Pickup").AddComponent<WeaponPickup>();
        pickup.powerUp = 1;
        pickup.Sparkles = EngineLoop.CreatePrefab("Sparkles");
        (pickup.Gun1, pickup.Gun2, pickup.Gun3) = (guns[1], guns[2], guns[3]);

        // A walker: Idle and Walk mesh clips, chosen by MeshAnimationController as it moves.
        var clips = ScriptableObject.CreateInstance<AnimatedMeshScriptableObject>();
        clips.AnimationFPS = 10;
        foreach (string clip in new[] { "Idle", "Walk" })
            clips.Animations.Add(new AnimatedMeshScriptableObject.Animation { Name = clip, Meshes = Enumerable.Range(0, 3).Select(i => new Mesh { name = clip + i }).ToList() });
        var walker = new GameObject("Walker");
        MeshFilter walkerMesh = walker.AddComponent<MeshFilter>();
        walker.AddComponent<AnimatedMesh>().AnimationSO = clips;
        walker.AddComponent<MeshAnimationController>();

        for (int frame = 1; frame <= 6 * 64; frame++)
        {
            walker.transform.position += new Vector3(frame > 64 && frame <= 256 ? 3 * Dt : 0, 0, 0);
            if (frame == 128) flash.hurt = true;
            if (frame == 192) pickup.health = 0;
            EngineLoop.Frame(Dt);
            if (frame == 1)
            {
                placer.spacing = 2; // edited in the inspector; the editor calls TriggerUpdate
                placer.TriggerUpdate();
                Log($"PathPlacer (spacing 2): {placer.holder.transform.childCount} markers on a path {path.path.length:0.00} long");
            }
            if (frame >= 128 && frame <= 130) Log($"Flash: body shows {body.sharedMaterial.name}");
            if (frame == 193) Log($"WeaponPickup: {(pickup == null ? "gone" : "still there")}, showing {string.Join(", ", guns.Where(g => g.activeSelf).Select(g => g.name))}");
            if (frame % 64 != 0) continue;

            Log($"PathFollower: {path.path.GetClosestDistanceAlongPath(follower.transform.position):0.00} along; PathSpawner followers at " +
                string.Join(", ", UnityEngine.Object.FindObjectsOfType<PathFollower>().Where(f => f != follower).Select(f => Pos(f.transform))));
            Log($"Rotate: rotor at {Pos(rotate.transform.forward)}; DestroyinSeconds: {(GameObject.Find("Doomed") == null ? "gone" : "still there")}; " +
                $"DissolveText: {(title == null ? "gone" : "dissolving")}, fireball scale {dissolve.Fireball.transform.localScale.x:0.00}");
            Log($"MeshAnimationController: walker shows {walkerMesh.sharedMesh.name}");
        }
    }

    static void Log(string line) => Console.WriteLine($"t={Time.time:0.000}  {line}");

    static Transform Point(float x, float y, float z)
    {
        var go = new GameObject("Point");
        go.transform.position = new Vector3(x, y, z);
        return go.transform;
    }

    static Material Mat(string name) => new Material(Shader.Find("Standard")) { name = name };

    static MeshRenderer Child(Transform parent, string name, Material material)
    {
        var r = new GameObject(name).AddComponent<MeshRenderer>();
        r.transform.SetParent(parent, false);
        r.sharedMaterial = material;
        return r;
    }

    static string Pos(Transform t) => Pos(t.position);

    static string Pos(Vector3 v) => $"({v.x:0.00}, {v.y:0.00}, {v.z:0.00})";
}
