/*
 * Scene components are built on plain GameObjects, set up field by field as a scene author would,
 * then driven by the EngineLoop frame clock through Run or EngineLoop.Frame. Each case then
 * asserts positions, child lists, material names, mesh names or destruction. Fixed frame counts
 * turn into exact seconds, so each expected number can be traced by hand. The loop is reset before
 * and after every case so that objects from one case never show up in another's FindObjectsOfType
 * counts. The static helpers at the end build points, followers, renderers, materials, guns and
 * mesh clips.
 */
using System;
using System.Linq;
using PathCreation;
using PathCreation.Examples;
using UnityEngine;
using Xunit;

namespace VRShooter.Tests
{
    /// <summary>
    /// The scene authors' components (the PathCreation examples and the loose ones in src), each set up as a scene
    /// author would and run on the engine's frame loop at 64 frames a second (a frame time exact in binary).
    /// </summary>
    public class PathComponentTests : IDisposable
    {
        /// <summary>
        /// 1/64 = 0.015625 is exact in binary, so 64 frames make exactly 1 s and 32 make 0.5 s,
        /// with no rounding drift.
        /// </summary>
        const float Dt = 1f / 64;

        /// <summary>
        /// xUnit makes a new instance for each case, so this reset runs before every one of them.
        /// </summary>
        public PathComponentTests()
        {
            EngineLoop.Reset();
            Time.fixedDeltaTime = Dt; // one physics step a frame
        }

        /// <summary>
        /// Resetting again afterwards leaves no objects behind for whatever runs next.
        /// </summary>
        public void Dispose() => EngineLoop.Reset();

        [Fact]
        public void FollowerGoesOnFromWhereItStandsWhenThePathChanges()
        {
            PathCreator path = new GameObject("Path").AddComponent<PathCreator>();
            // The three points lie on a straight line along x, in an open path, so the path is 10
            // long.
            path.bezierPath = new BezierPath(new[] { P(0, 0, 0), P(5, 0, 0), P(10, 0, 0) }, false, PathSpace.xyz); // 10 long
            PathFollower loop = Follower(path, EndOfPathInstruction.Loop);
            PathFollower reverse = Follower(path, EndOfPathInstruction.Reverse);
            PathFollower stop = Follower(path, EndOfPathInstruction.Stop);
            // 192 × 1/64 = 3 s, and at speed 4 that is 12 units: Loop wraps to 12 − 10 = 2,
            // Reverse turns at 10 and comes back 2 to 8, and Stop is held at 10.
            Run(192); // 3 s at 4 m/s: 12 travelled, standing at 2 (looped), 8 (reversed) and 10 (stopped)

            // A longer path: each goes on from where it stands, not from the 12 it travelled.
            path.bezierPath = new BezierPath(new[] { P(0, 0, 0), P(20, 0, 0) }, false, PathSpace.xyz);
            // 16 frames are 0.25 s, or 1 unit at speed 4, so each expected point is where it stood
            // plus one step toward the new end: 2→3, 8→9, 10→11.
            Run(16);
            Near(new Vector3(3, 0, 0), loop.transform.position);
            Near(new Vector3(9, 0, 0), reverse.transform.position);
            Near(new Vector3(11, 0, 0), stop.transform.position);
        }

        [Fact]
        public void PlacerLaysCopiesAtItsSpacingWhenTriggeredAndReplacesTheOldOnes()
        {
            PathCreator path = new GameObject("Path").AddComponent<PathCreator>();
            path.bezierPath = new BezierPath(new[] { P(0, 0, 0), P(10, 0, 0) }, false, PathSpace.xyz);
            var placer = new GameObject("Placer").AddComponent<PathPlacer>();
            placer.pathCreator = path;
            placer.prefab = EngineLoop.CreatePrefab("Marker");
            placer.holder = new GameObject("Markers");
            Transform holder = placer.holder.transform;
            // A frame without a trigger places nothing, so placing happens only on TriggerUpdate.
            Run(1);
            Assert.Equal(0, holder.childCount);

            placer.TriggerUpdate(); // as the editor does
            // With the placer's own spacing the copies sit 3 apart at 0, 3, 6 and 9; a copy at 12
            // would be past the 10 end.
            Assert.Equal(new[] { 0f, 3, 6, 9 }, Xs(holder));
            // The second copy faces along the path, which runs toward +x.
            Near(Vector3.right, holder.GetChild(1).forward);
            placer.spacing = 4;
            placer.TriggerUpdate();
            // Spacing 4 gives 0, 4 and 8, and a count of three rather than seven shows the earlier
            // copies were removed.
            Assert.Equal(new[] { 0f, 4, 8 }, Xs(holder));
        }

        [Fact]
        public void SpawnerCopiesThePathAndAFollowerToEachSpawnPoint()
        {
            var spawner = new GameObject("Spawner").AddComponent<PathSpawner>();
            spawner.pathPrefab = EngineLoop.CreatePrefab("Path").AddComponent<PathCreator>();
            spawner.pathPrefab.bezierPath = new BezierPath(new[] { P(0, 0, 0), P(10, 0, 0) }, false, PathSpace.xyz);
            spawner.followerPrefab = EngineLoop.CreatePrefab("Follower").AddComponent<PathFollower>();
            spawner.followerPrefab.speed = 2;
            spawner.spawnPoints = new[] { P(0, 0, 5), P(0, 0, -5) };
            // Turning 90° about y maps the path's +x direction to −z for this spawn point.
            spawner.spawnPoints[1].rotation = Quaternion.Euler(0, 90, 0); // its path runs along -z
            // One second at speed 2 moves each follower 2 units along its own copy: (0,0,5) goes
            // to (2,0,5), and (0,0,−5) goes to (0,0,−7).
            Run(64);

            // Sorting by descending z puts the follower from the +5 point first; the count of two
            // expects the prefabs themselves not to be found.
            PathFollower[] followers = UnityEngine.Object.FindObjectsOfType<PathFollower>().OrderByDescending(f => f.transform.position.z).ToArray();
            Assert.Equal(2, followers.Length);
            Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<PathCreator>().Length);
            // Distinct path objects show that each spawn point got its own copy of the path.
            Assert.NotSame(followers[0].pathCreator, followers[1].pathCreator);
            Near(new Vector3(2, 0, 5), followers[0].transform.position, 0.05f);
            Near(new Vector3(0, 0, -7), followers[1].transform.position, 0.05f);
        }

        [Fact]
        public void GeneratorReplacesThePathFromItsWaypointsAtStart()
        {
            Transform[] points = { P(4, 0, 0), P(0, 0, 4), P(-4, 0, 0), P(0, 0, -4) };
            // One generator gets a four-point diamond of radius 4 and the other gets no waypoints;
            // both are closed loops.
            PathCreator made = Generated(points, true), none = Generated(new Transform[0], true);
            BezierPath first = made.bezierPath, before = none.bezierPath;
            int updates = 0;
            made.pathUpdated += () => updates++;
            // A single frame is enough for the generators' Start to run.
            Run(1);

            // Exactly one pathUpdated event means the path was replaced once, not once per frame.
            Assert.Equal(1, updates);
            Assert.NotSame(first, made.bezierPath);
            Assert.Same(before, none.bezierPath); // no waypoints: the path it had stays
        }

        [Fact]
        public void RotateSpinsAboutItsLocalXAtItsSpeed()
        {
            var rotate = new GameObject("Rotor").AddComponent<Rotate>();
            rotate.transform.rotation = Quaternion.Euler(0, 90, 0);
            rotate.speed = 45;
            // 128 frames are 2 s, and 2 s at 45°/s makes 90°.
            Run(128); // 2 s
            // Multiplying on the right applies the 90° turn in the object's own frame, about its
            // local x axis, and the check allows 0.1° of error.
            Assert.InRange(Quaternion.Angle(Quaternion.Euler(0, 90, 0) * Quaternion.Euler(90, 0, 0), rotate.transform.rotation), 0f, 0.1f);
        }

        [Fact]
        public void DestroyInSecondsRemovesItsObjectThatLongAfterItsFirstUpdate()
        {
            var doomed = new GameObject("Doomed").AddComponent<DestroyinSeconds>();
            doomed.Seconds = 0.5f;
            GameObject go = doomed.gameObject;
            // The first Update comes at 1/64 s, so removal falls at 1/64 + 0.5 s, which is frame
            // 33.
            Run(32); // t = 0.5; the first Update was at 1/64 s
            // Unity's overloaded equality reports a destroyed object as null, so these comparisons
            // see destruction.
            Assert.True(go != null);
            Run(1);
            Assert.True(go == null);
        }

        [Fact]
        public void DissolveTextDrivesTheShadersGrowsTheFireballAndGoesAfter2Point5Seconds()
        {
            var title = new GameObject("Title");
            // The renderer is added before DissolveText so that DissolveText's Start can find it
            // on the same object.
            MeshRenderer own = title.AddComponent<MeshRenderer>(); // found by its Start
            own.sharedMaterial = Mat("Dissolve");
            var dissolve = title.AddComponent<DissolveText>();
            dissolve.rend2 = Rend(null, "Letters");
            dissolve.rend3 = Rend(null, "Letters");
            var fireball = new GameObject("Fireball");
            dissolve.Fireball = fireball;
            Run(32); // t = 0.5
            Assert.Equal(0.5f, own.material.GetFloat("_time"), 4);
            Assert.Equal(0f, dissolve.rend2.material.GetFloat("_time"), 4);
            // Frame k adds its elapsed time k·Dt × 0.5, so 32 frames add 0.5 × Dt × 528 = 4.125,
            // taking the scale from 1 to 5.125.
            Assert.Equal(1 + 0.5f * Dt * 32 * 33 / 2, fireball.transform.localScale.x, 3); // adds elapsed x rate a frame

            Run(128); // t = 2.5
            // At 160 frames (2.5 s) the third renderer's _time reads −0.2.
            Assert.Equal(-0.2f, dissolve.rend3.material.GetFloat("_time"), 4); // held at -0.2
            Assert.True(title != null);
            // The title goes one frame after 2.5 s, while the fireball is a separate object and
            // stays.
            Run(1);
            Assert.True(title == null);
            Assert.True(fireball != null);
        }

        [Fact]
        public void FlashShowsRedThenWhiteThenTheOriginalMaterialsOnceWhenHurt()
        {
            var flash = new GameObject("Flasher").AddComponent<Flash>();
            flash.redMaterial = Mat("Red");
            flash.whiteMaterial = Mat("White");
            // The body has one material and the visor two, so three names are listed in order.
            MeshRenderer body = Rend(flash.transform, "Skin"), visor = Rend(flash.transform, "Metal", "Glass");
            // One quiet frame first lets Start run before the hurt flag is set.
            Run(1);
            flash.hurt = true;
            // The frame that sees hurt clears it and turns every material red.
            Run(1);
            Assert.False(flash.hurt);
            Assert.Equal("Red Red Red", Names(body, visor));
            // Each 0.015625 s frame is longer than a 0.01 s step, so every frame advances one
            // stage: red, white, then the originals.
            Run(1); // 1/64 s: past each 0.01 s step
            Assert.Equal("White White White", Names(body, visor));
            Run(1);
            Assert.Equal("Skin Metal Glass", Names(body, visor));
            // Eight more frames keep the originals, so the flash plays once for each hurt.
            Run(8);
            Assert.Equal("Skin Metal Glass", Names(body, visor));
        }

        [Fact]
        public void PickupSpinsAndAtHealthZeroSwapsTheShownGunForItsPowerUpAndGoes()
        {
            // All four are tagged "Gun", and only the Ray Gun starts active.
            GameObject[] guns = { Gun("Ray Gun", true), Gun("Gun 1", false), Gun("Gun 2", false), Gun("Gun 3", false) };
            GameObject sparkles = EngineLoop.CreatePrefab("Sparkles");
            WeaponPickup Pickup(int powerUp)
            {
                var pickup = new GameObject("Pickup").AddComponent<WeaponPickup>();
                pickup.transform.position = new Vector3(0, 1, 8);
                pickup.powerUp = powerUp;
                pickup.RotationSpeed = 90;
                pickup.Sparkles = sparkles;
                (pickup.Gun1, pickup.Gun2, pickup.Gun3) = (guns[1], guns[2], guns[3]);
                return pickup;
            }
            // Lists the names of the guns that are active right now.
            string Shown() => string.Join(", ", guns.Where(g => g.activeSelf).Select(g => g.name));

            WeaponPickup first = Pickup(0);
            Run(64);
            // One second at 90°/s brings the pickup's yaw to 90.
            Assert.Equal(90f, first.transform.eulerAngles.y, 1);
            first.health = 0;
            // With health at zero, the pickup is destroyed within one frame, shows Gun 1 for
            // powerUp 0 and hides the Ray Gun.
            Run(1);
            Assert.True(first == null);
            Assert.Equal("Gun 1", Shown());
            // Exactly one sparkles copy is expected, placed where the pickup stood.
            Transform copy = Assert.Single(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name == "Sparkles(Clone)");
            Near(new Vector3(0, 1, 8), copy.position);

            WeaponPickup second = Pickup(2);
            second.health = 0;
            Run(1);
            Assert.Equal("Gun 3", Shown()); // the gun showing then (Gun 1) is the one hidden

            // By these checks powerUp 0, 1 and 2 map to Gun 1, 2 and 3, and powerUp 3 maps to no
            // gun.
            WeaponPickup blank = Pickup(3); // no gun of its own: none shows after it
            blank.health = 0;
            Run(1);
            WeaponPickup third = Pickup(1);
            third.health = 0;
            Run(1);
            Assert.True(third == null);
            Assert.Equal("Gun 2", Shown());
        }

        [Fact]
        public void AnimatedMeshPlaysIdleOrWalkAtTheSpeedTheWalkerMoves()
        {
            var clips = ScriptableObject.CreateInstance<AnimatedMeshScriptableObject>();
            // At 64 frames a second, 16 meshes a second means one mesh every 4 frames at speed 1.
            clips.AnimationFPS = 16; // a mesh every 4 frames at speed 1
            clips.Animations.Add(Clip("Idle", 2));
            clips.Animations.Add(Clip("Walk", 8));
            var walker = new GameObject("Walker");
            MeshFilter shown = walker.AddComponent<MeshFilter>();
            walker.AddComponent<AnimatedMesh>().AnimationSO = clips;
            walker.AddComponent<MeshAnimationController>();
            // Moving the transform by speed × Dt each frame is what gives the controller its
            // walking speed.
            void Walk(float speed, int frames)
            {
                for (int i = 0; i < frames; i++)
                {
                    walker.transform.position += new Vector3(speed * Dt, 0, 0);
                    EngineLoop.Frame(Dt);
                }
            }

            Walk(0, 8);
            // Eight frames at half speed advance one mesh, from Idle0 to Idle1.
            Assert.Equal("Idle1", shown.sharedMesh.name); // idle at half speed: a mesh every 8 frames
            Walk(4, 8);
            // Moving switches to Walk, and 4 / 2 = double speed gives a mesh every 2 frames, so 8
            // frames reach Walk4.
            Assert.Equal("Walk4", shown.sharedMesh.name); // 4 m/s / maxWalkSpeed 2: a mesh every 2 frames
            Walk(8, 2);
            // 8 m/s is four times speed, or one mesh a frame, so Walk4 goes to Walk6 in 2 frames.
            Assert.Equal("Walk6", shown.sharedMesh.name); // 8 m/s: a mesh a frame
            Walk(0, 9);
            Assert.StartsWith("Walk", shown.sharedMesh.name); // a brief stop stays walking
            Walk(0, 1);
            // The tenth still frame switches back to Idle, starting the clip again from its first
            // mesh.
            Assert.Equal("Idle0", shown.sharedMesh.name); // 10 still steps: idle
        }

        static void Run(int frames)
        {
            for (int i = 0; i < frames; i++) EngineLoop.Frame(Dt);
        }

        /// <summary>
        /// Makes a bare object at a position; it serves both as a path point and as a spawn point.
        /// </summary>
        static Transform P(float x, float y, float z)
        {
            var go = new GameObject("Point");
            go.transform.position = new Vector3(x, y, z);
            return go.transform;
        }

        /// <summary>
        /// Passes when the distance is under the tolerance, 0.01 by default.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f)
        {
            Assert.True((expected - actual).magnitude < tolerance, $"expected {expected}, got {actual}");
        }

        static PathFollower Follower(PathCreator path, EndOfPathInstruction end)
        {
            var follower = new GameObject("Follower").AddComponent<PathFollower>();
            follower.pathCreator = path;
            follower.speed = 4;
            follower.endOfPathInstruction = end;
            return follower;
        }

        /// <summary>
        /// The creator and the generator share one object, which is how the generator reaches the
        /// path it replaces.
        /// </summary>
        static PathCreator Generated(Transform[] waypoints, bool closedLoop)
        {
            var go = new GameObject("Path");
            PathCreator creator = go.AddComponent<PathCreator>();
            var generator = go.AddComponent<GeneratePathExample>();
            generator.waypoints = waypoints;
            generator.closedLoop = closedLoop;
            return creator;
        }

        /// <summary>
        /// Rounding to 2 places keeps float noise from breaking the exact array comparison.
        /// </summary>
        static float[] Xs(Transform holder) =>
            Enumerable.Range(0, holder.childCount).Select(i => (float)Math.Round(holder.GetChild(i).position.x, 2)).ToArray();

        static Material Mat(string name) => new Material(Shader.Find("Standard")) { name = name };

        /// <summary>
        /// Creates one material for each name; the parent is optional, and when there is none the
        /// renderer stands alone.
        /// </summary>
        static MeshRenderer Rend(Transform parent, params string[] materials)
        {
            var r = new GameObject("Renderer").AddComponent<MeshRenderer>();
            if (parent != null) r.transform.SetParent(parent, false);
            r.sharedMaterials = materials.Select(Mat).ToArray();
            return r;
        }

        // Material names without the " (Instance)" a renderer's copy adds.
        static string Names(params Renderer[] renderers) =>
            string.Join(" ", renderers.SelectMany(r => r.sharedMaterials).Select(m => m.name.Split(' ')[0]));

        /// <summary>
        /// The "Gun" tag and the active flag are the two things the pickup checks work with.
        /// </summary>
        static GameObject Gun(string name, bool shown)
        {
            var go = new GameObject(name) { tag = "Gun" };
            go.SetActive(shown);
            return go;
        }

        /// <summary>
        /// Meshes are named clip name plus index, so the shown mesh's name gives both the clip and
        /// the frame.
        /// </summary>
        static AnimatedMeshScriptableObject.Animation Clip(string name, int meshes) => new AnimatedMeshScriptableObject.Animation
        { Name = name, Meshes = Enumerable.Range(0, meshes).Select(i => new Mesh { name = name + i }).ToList() };
    }
}
