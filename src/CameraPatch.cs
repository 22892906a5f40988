/*
 * Reworks the local player's first-person camera while seated in a vehicle, through Harmony
 * postfix handlers that share static state. On attach it records the camera's parent and pose,
 * caches lamp transforms and special lights, and then acts on the vehicle's entityName. If that
 * name has an entry in the XML offset map, it parents the camera to the vehicle at that offset;
 * otherwise it only switches off lights and hides matching objects. OnLateUpdate re-applies the
 * offset every frame, the toggle swaps between the offset camera and the recorded pose, and detach
 * reverses the lamp moves, light changes, head hiding and object deactivation.
 */
using System.Collections.Generic;
using System.Xml;
using System;
using HarmonyLib;
using UnityEngine;
using System.IO;
using System.Globalization;

namespace VehicleFirstPersonCamera
{
    public class CameraPatch
    {
        /// <summary>
        /// Pairs a deactivated object with its own activeSelf flag from just before it was hidden,
        /// so that flag can be put back exactly.
        /// </summary>
        private struct GameObjectActiveState
        {
            public GameObject go;
            public bool wasActive;
        }

        /// <summary>
        /// The static state below describes one seated local player at a time. Each attach
        /// overwrites it, and detach clears the vehicle.
        /// </summary>
        private static bool isInVehicle = false;
        private static EntityPlayerLocal player;
        private static EntityVehicle currentVehicle;

        /// <summary>
        /// Filled on attach by CacheAllLampTransforms. The dictionaries below hold each lamp's
        /// parent and local pose from that moment, so RestoreLampTransforms can undo
        /// AttachAllLampToCamera.
        /// </summary>
        private static List<Transform> lampTransforms = new List<Transform>();
        private static List<MeshRenderer> lampMeshRenderers = new List<MeshRenderer>();
        private static Dictionary<Transform, Transform> originalParents = new Dictionary<Transform, Transform>();
        private static Dictionary<Transform, Vector3> originalLocalPositions = new Dictionary<Transform, Vector3>();
        private static Dictionary<Transform, Quaternion> originalLocalRotations = new Dictionary<Transform, Quaternion>();

        private static Transform headBoneTransform = null;

        /// <summary>
        /// Keyed by the vehicle's entityName with the default ordinal, case-sensitive string
        /// comparer. An entry both enables the offset camera for that vehicle and supplies the
        /// camera's local position under it.
        /// </summary>
        private static Dictionary<string, Vector3> vehicleCameraOffsets = new Dictionary<string, Vector3>();
        /// <summary>
        /// Resolved once by the static initializer, so VehicleCameraMod.modFolderPath must be set
        /// before CameraPatch is first touched, or Path.Combine gets a null first part.
        /// </summary>
        public static readonly string configPath = Path.Combine(VehicleCameraMod.modFolderPath, "Features", "VehicleCameraOffsets.xml");

        /// <summary>
        /// Whether the offset camera is showing. ToggleCameraModeInVehicle flips it, and attaching
        /// to a vehicle with an offset sets it back to true.
        /// </summary>
        private static bool modActive = true;
        /// <summary>
        /// The camera's parent and local pose, captured on each attach before anything moves the
        /// camera. DisableModCamera returns the camera to them.
        /// </summary>
        private static Transform originalParent;
        private static Vector3 originalLocalPos;
        private static Quaternion originalLocalRot;

        private static List<Light> specialLights = new List<Light>();
        private static List<ParticleSystem> specialDustPS = new List<ParticleSystem>();

        /// <summary>
        /// Filled by every DisableAllPossibleObjects call and emptied only by
        /// RestoreAllPossibleObjects. An object hidden twice is stored twice, and only the earlier
        /// entry holds its state from before it was hidden.
        /// </summary>
        private static List<GameObjectActiveState> storedActiveStates = new List<GameObjectActiveState>();

        /// <summary>
        /// Matched as substrings of lowercased object names, so a name such as Headlight_L counts
        /// through "light".
        /// </summary>
        private static readonly string[] targetKeywords = new string[] { "light", "lightsource", "dust", "glow" };

        static CameraPatch()
        {
            // Runs once, the first time CameraPatch is used, so offsets exist before any handler
            // looks them up.
            ReloadOffsets();
        }

        /// <summary>
        /// Rebuilds the name-to-offset map from the XML file. A missing file leaves the map empty.
        /// A load or parse error is written to the console and keeps any entries already added
        /// before it.
        /// </summary>
        public static void ReloadOffsets()
        {
            // Cleared first so entries deleted from the file disappear on reload.
            vehicleCameraOffsets.Clear();

            if (!File.Exists(configPath))
            {
                return;
            }

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(configPath);

                XmlNodeList offsetNodes = doc.SelectNodes("//CameraOffsets/Offset");
                if (offsetNodes == null) return;

                foreach (XmlNode node in offsetNodes)
                {
                    // Offsets without a name attribute are skipped. A name that repeats later
                    // overwrites the earlier entry.
                    string name = node.Attributes["name"] != null ? node.Attributes["name"].Value : "";
                    if (!string.IsNullOrEmpty(name))
                    {
                        // A missing coordinate attribute counts as 0.
                        float x = float.Parse(node.Attributes["x"]?.Value ?? "0", CultureInfo.InvariantCulture);
                        // InvariantCulture makes a dot the decimal separator whatever the system
                        // locale, so "1.5" reads as one and a half. A malformed value throws,
                        // which ends the loop in the catch below.
                        float y = float.Parse(node.Attributes["y"]?.Value ?? "0", CultureInfo.InvariantCulture);
                        float z = float.Parse(node.Attributes["z"]?.Value ?? "0", CultureInfo.InvariantCulture);
                        vehicleCameraOffsets[name] = new Vector3(x, y, z);
                    }
                }
            }
            catch (Exception e)
            {
                SdtdConsole.Instance.Output("[VehicleCameraMod] Failed to load offsets: " + e.Message);
            }
        }

        /// <summary>
        /// Harmony passes the patched player as __instance and fills _other and slot from
        /// AttachToEntity's arguments by name. Attaching to anything that is not an EntityVehicle
        /// leaves all state untouched.
        /// </summary>
        public static void OnAttachToVehicle(EntityPlayerLocal __instance, Entity _other, int slot)
        {
            EntityVehicle vehicle = _other as EntityVehicle;
            if (vehicle == null) return;

            player = __instance;
            currentVehicle = vehicle;
            isInVehicle = true;

            // Captured before ApplyModCamera reparents the camera, so it is the pose from before
            // this handler moved anything.
            Transform fpsCameraTransform = player.m_vp_FPCamera.Transform;
            originalParent = fpsCameraTransform.parent;
            originalLocalPos = fpsCameraTransform.localPosition;
            originalLocalRot = fpsCameraTransform.localRotation;

            // The caches are rebuilt before ApplyModCamera, because it moves the lamps found here
            // onto the camera and disables the special lights collected here.
            CachePlayerHeadBone();
            CacheAllLampTransforms();
            CollectSpecialLightsAndDust();

            string entityName = vehicle.entityName;
            // The name must match an XML entry exactly, including case.
            if (vehicleCameraOffsets.ContainsKey(entityName))
            {
                modActive = true;
                ApplyModCamera();
            }
            else
            {
                // Without an offset the camera stays where it is, but lights and matching objects
                // are still hidden. modActive keeps its old value, which has no effect here
                // because OnLateUpdate and ToggleCameraModeInVehicle both need an offset entry.
                DisableWeaponFlashlights();
                DisableAllPossibleObjects(player.transform);
                DisableAllPossibleObjects(fpsCameraTransform);
            }
        }

        public static void OnDetachFromVehicle(EntityPlayerLocal __instance)
        {
            // On detach the camera goes back under the player root at zero local pose, not to
            // originalParent.
            isInVehicle = false;
            player = __instance;
            currentVehicle = null;

            if (player != null)
            {
                player.m_vp_FPCamera.Transform.SetParent(player.transform);
                player.m_vp_FPCamera.Transform.localPosition = Vector3.zero;
                player.m_vp_FPCamera.Transform.localRotation = Quaternion.identity;
            }

            // The camera is already under the player again at this point, so lights on it can be
            // found by both searches. A duplicate is simply enabled twice.
            CollectSpecialLightsAndDust();
            RestoreLampTransforms();
            SetSpecialLightsAndDustEnabled(true);

            // Each setting is switched off and then back on, ending with first-person view and
            // camera attachment both enabled.
            player.SetFirstPersonView(false, false);
            player.SetCameraAttachedToPlayer(false);
            player.SetCameraAttachedToPlayer(true);
            player.SetFirstPersonView(true, false);

            TogglePlayerHead(true);
            // Empties storedActiveStates as it restores, so the next attach starts a fresh record.
            RestoreAllPossibleObjects();

            // The next attach or equipment change collects these again.
            specialLights.Clear();
            specialDustPS.Clear();
        }

        /// <summary>
        /// Runs after vp_FPCamera's own LateUpdate, so the position written here replaces the one
        /// it set for this frame. Pitch is clamped to plus or minus 45 degrees: 60 becomes 45,
        /// while -10 stays -10.
        /// </summary>
        public static void OnLateUpdate(vp_FPCamera __instance)
        {
            if (!isInVehicle || !modActive || currentVehicle == null) return;

            string entityName = currentVehicle.entityName;
            Vector3 offset;
            if (vehicleCameraOffsets.TryGetValue(entityName, out offset))
            {
                __instance.Transform.localPosition = offset;
                __instance.m_Pitch = Mathf.Clamp(__instance.m_Pitch, -45f, 45f);
            }
        }

        /// <summary>
        /// New equipment can add lights, particles and head gear, so everything is rescanned and
        /// hidden again while seated. The head is hidden here whether or not the offset camera is
        /// active.
        /// </summary>
        public static void OnEquipmentChanged(Equipment __instance)
        {
            if (!isInVehicle || player == null) return;
            CollectSpecialLightsAndDust();
            DisableWeaponFlashlights();

            Transform fpsCameraTransform = player.m_vp_FPCamera.Transform;
            DisableAllPossibleObjects(player.transform);
            DisableAllPossibleObjects(fpsCameraTransform);

            TogglePlayerHead(false);
        }

        public static void TogglePlayerHead(bool visible)
        {
            if (player == null) return;

            // Includes inactive renderers. "head" and "eyes" must match exactly, while the other
            // parts match as case-sensitive substrings, so a mesh named hair_long is affected.
            var meshes = player.GetComponentsInChildren<SkinnedMeshRenderer>(true);

            foreach (var mesh in meshes)
            {
                if (mesh.name == "head" ||
                    mesh.name == "eyes" ||
                    mesh.name.Contains("hair") ||
                    mesh.name.Contains("lashes") ||
                    mesh.name.Contains("mustache") ||
                    mesh.name.Contains("beard") ||
                    mesh.name.Contains("headSack") ||
                    mesh.name.Contains("gearLumberjackHead") ||
                    mesh.name.Contains("gearPreacherHead") ||
                    mesh.name.Contains("gearStealthHead") ||
                    mesh.name.Contains("gearFitnessHead") ||
                    mesh.name.Contains("gearEnforcerHead") ||
                    mesh.name.Contains("gearFarmerHead") ||
                    mesh.name.Contains("gearScavengerHead") ||
                    mesh.name.Contains("gearRangerHead") ||
                    mesh.name.Contains("gearCommandoHead") ||
                    mesh.name.Contains("gearBikerHead") ||
                    mesh.name.Contains("gearMinerHead") ||
                    mesh.name.Contains("gearNerdHead") ||
                    mesh.name.Contains("gearAssassinHead") ||
                    mesh.name.Contains("gearNomadHead"))
                {
                    mesh.enabled = visible;
                }
            }
        }

        /// <summary>
        /// Uses the first transform named CameraNode in any letter case, searching inactive
        /// children too. It falls back to the player root when none exists.
        /// </summary>
        private static void CachePlayerHeadBone()
        {
            if (player == null) return;

            headBoneTransform = null;

            var allTransforms = player.GetComponentsInChildren<Transform>(true);

            foreach (var t in allTransforms)
            {
                if (t.name.Equals("CameraNode", StringComparison.OrdinalIgnoreCase))
                {
                    headBoneTransform = t;
                    break;
                }
            }
            if (headBoneTransform == null)
            {
                headBoneTransform = player.transform;
            }
        }

        /// <summary>
        /// The caches are cleared even when there is no player, so a previous vehicle's lamps are
        /// not restored later.
        /// </summary>
        private static void CacheAllLampTransforms()
        {
            lampTransforms.Clear();
            lampMeshRenderers.Clear();

            originalParents.Clear();
            originalLocalPositions.Clear();
            originalLocalRotations.Clear();

            if (player == null) return;

            var allTransforms = player.GetComponentsInChildren<Transform>(true);

            foreach (var t in allTransforms)
            {
                string nameLower = t.name.ToLower();

                // Lowercased substring test. Because "flashlight" also contains "light", a
                // transform named flashlight_lightSource is itself a lamp, and a lamp nested
                // inside another lamp is listed separately.
                if (nameLower.Contains("light") || nameLower.Contains("headlamp") || nameLower.Contains("flare") || nameLower.Contains("cylinder") || nameLower.Contains("flashlight"))
                {
                    lampTransforms.Add(t);
                    originalParents[t] = t.parent;
                    originalLocalPositions[t] = t.localPosition;
                    originalLocalRotations[t] = t.localRotation;
                }
            }

            // A renderer under nested lamps is added once for each lamp above it. Setting it twice
            // to the same value does no harm.
            foreach (var t in lampTransforms)
            {
                var meshRenderers = t.GetComponentsInChildren<MeshRenderer>(true);
                lampMeshRenderers.AddRange(meshRenderers);
            }
        }

        private static void CollectSpecialLightsAndDust()
        {
            specialLights.Clear();
            specialDustPS.Clear();

            if (player == null) return;

            // Lamps moved onto the camera are no longer under the player while seated.
            var allLights = new List<Light>(player.GetComponentsInChildren<Light>(true));
            allLights.AddRange(player.m_vp_FPCamera.Transform.GetComponentsInChildren<Light>(true));
            foreach (var light in allLights)
            {
                // Exact, case-sensitive names. These are the lights and dust systems that
                // SetSpecialLightsAndDustEnabled switches.
                if (light.transform.name == "flashlight_lightSource")
                {
                    specialLights.Add(light);
                }
            }

            // Dust is searched only under the player, not under the camera.
            var allParticles = player.GetComponentsInChildren<ParticleSystem>(true);
            foreach (var ps in allParticles)
            {
                if (ps.transform.name == "dust")
                {
                    specialDustPS.Add(ps);
                }
            }
        }

        private static void SetSpecialLightsAndDustEnabled(bool enable)
        {
            foreach (var light in specialLights)
            {
                // Unity's null check also skips objects destroyed since they were collected.
                if (light != null)
                {
                    light.enabled = enable;
                }
            }
            foreach (var ps in specialDustPS)
            {
                if (ps != null)
                {
                    // Stopping with children included and StopEmittingAndClear removes particles
                    // already in the air, not just new emission.
                    if (enable)
                        ps.Play();
                    else
                        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }
        }

        /// <summary>
        /// Switches off every Light and stops every ParticleSystem under the player, except those
        /// inside a cached lamp (IsChildOf is also true for the lamp itself). It then turns off the
        /// special lights and dust too, so flashlight_lightSource, which the first loop keeps
        /// because it is a lamp, still ends up disabled by the last call.
        /// </summary>
        private static void DisableWeaponFlashlights()
        {
            if (player == null) return;

            var allLights = player.GetComponentsInChildren<Light>(true);
            foreach (var light in allLights)
            {
                bool shouldKeep = false;
                foreach (var lamp in lampTransforms)
                {
                    if (lamp != null && light.transform != null && light.transform.IsChildOf(lamp))
                    {
                        shouldKeep = true;
                        break;
                    }
                }
                if (!shouldKeep)
                {
                    light.enabled = false;
                }
            }

            var allParticles = player.GetComponentsInChildren<ParticleSystem>(true);
            foreach (var ps in allParticles)
            {
                bool shouldKeep = false;
                foreach (var lamp in lampTransforms)
                {
                    if (lamp != null && ps.transform != null && ps.transform.IsChildOf(lamp))
                    {
                        shouldKeep = true;
                        break;
                    }
                }
                if (!shouldKeep)
                {
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }

            SetSpecialLightsAndDustEnabled(false);
        }

        /// <summary>
        /// Each lamp is moved onto the camera at zero local pose so it follows the view. Its mesh
        /// would then sit right at the camera, so the lamp meshes are hidden.
        /// </summary>
        private static void AttachAllLampToCamera()
        {
            if (player == null || player.m_vp_FPCamera == null || lampTransforms.Count == 0) return;

            foreach (var lamp in lampTransforms)
            {
                if (lamp == null || player.m_vp_FPCamera.Transform == null)
                    continue;
                lamp.SetParent(player.m_vp_FPCamera.Transform);
                // SetParent keeps the world position by default, so the local pose is set
                // afterwards.
                lamp.localPosition = Vector3.zero;
                lamp.localRotation = Quaternion.identity;
            }
            SetLampMeshVisible(false);
        }

        private static void RestoreLampTransforms()
        {
            foreach (var lamp in lampTransforms)
            {
                if (lamp == null)
                    continue;
                // Lamps with no recorded parent are left where they are.
                if (!originalParents.TryGetValue(lamp, out Transform lampParent))
                    continue;
                lamp.SetParent(lampParent);
                if (originalLocalPositions.TryGetValue(lamp, out Vector3 pos))
                    lamp.localPosition = pos;
                if (originalLocalRotations.TryGetValue(lamp, out Quaternion rot))
                    lamp.localRotation = rot;
            }
            SetLampMeshVisible(true);
        }

        private static void SetLampMeshVisible(bool visible)
        {
            if (lampMeshRenderers.Count == 0)
                return;
            foreach (var mr in lampMeshRenderers)
            {
                if (mr != null)
                    mr.enabled = visible;
            }
        }

        /// <summary>
        /// Acts only while seated in a vehicle that has an offset entry. modActive is flipped after
        /// the switch, so it names the mode now shown.
        /// </summary>
        public static void ToggleCameraModeInVehicle()
        {
            if (!isInVehicle || player == null || currentVehicle == null) return;

            string entityName = currentVehicle.entityName;
            if (!vehicleCameraOffsets.ContainsKey(entityName)) return;

            if (modActive)
            {
                DisableModCamera();
            }
            else
            {
                ApplyModCamera();
            }
            modActive = !modActive;
        }

        private static void ApplyModCamera()
        {
            // Reparenting to the vehicle makes the offset a position in the vehicle's local space,
            // and OnLateUpdate keeps re-applying it there.
            Transform fpsCameraTransform = player.m_vp_FPCamera.Transform;
            fpsCameraTransform.SetParent(currentVehicle.transform);

            string entityName = currentVehicle.entityName;
            // Falls back to (0, 1.5, 0) when the name has no entry.
            Vector3 offset = vehicleCameraOffsets.ContainsKey(entityName) ? vehicleCameraOffsets[entityName] : new Vector3(0f, 1.5f, 0f);
            fpsCameraTransform.localPosition = offset;
            fpsCameraTransform.localRotation = Quaternion.identity;

            TogglePlayerHead(false);
            // Order matters: lamps must be on the camera before DisableAllPossibleObjects searches
            // it, because that method spares only lamps whose parent is already the camera.
            AttachAllLampToCamera();
            DisableWeaponFlashlights();
            DisableAllPossibleObjects(player.transform);
            // The camera is no longer under the player, so it is searched separately.
            DisableAllPossibleObjects(fpsCameraTransform);
            SetSpecialLightsAndDustEnabled(false);

            foreach (var light in specialLights)
            {
                if (light != null)
                    light.enabled = false;
            }
        }

        /// <summary>
        /// Undoes ApplyModCamera. It returns the camera to the pose recorded at attach, then
        /// restores the head, lamps, special lights and hidden objects.
        /// </summary>
        private static void DisableModCamera()
        {
            Transform fpsCameraTransform = player.m_vp_FPCamera.Transform;
            fpsCameraTransform.SetParent(originalParent);
            fpsCameraTransform.localPosition = originalLocalPos;
            fpsCameraTransform.localRotation = originalLocalRot;

            TogglePlayerHead(true);
            RestoreLampTransforms();
            SetSpecialLightsAndDustEnabled(true);
            RestoreAllPossibleObjects();
        }

        /// <summary>
        /// The whole subtree is searched, so children of a hidden object are recorded and
        /// deactivated too, except inside lamps on the camera.
        /// </summary>
        private static void DisableAllPossibleObjects(Transform root)
        {
            if (root == null) return;

            var allTransforms = root.GetComponentsInChildren<Transform>(true);

            foreach (var t in allTransforms)
            {
                // A name containing any keyword is deactivated unless the exception below clears
                // it; for example, lowercased glow_fx matches "glow".
                string nameLower = t.name.ToLower();
                bool isTarget = false;

                foreach (var keyword in targetKeywords)
                {
                    if (nameLower.Contains(keyword))
                    {
                        isTarget = true;
                        break;
                    }
                }

                // Lamps moved onto the camera stay active so they light the seat view.
                foreach (var lamp in lampTransforms)
                {
                    // Needs a player with a camera, since the camera is read for every transform
                    // checked.
                    if (lamp != null && lamp.parent == player.m_vp_FPCamera.Transform && t.IsChildOf(lamp))
                    {
                        isTarget = false;
                        break;
                    }
                }

                if (isTarget)
                {
                    // activeSelf is stored rather than activeInHierarchy, so restoring brings back
                    // the object's own flag.
                    storedActiveStates.Add(new GameObjectActiveState { go = t.gameObject, wasActive = t.gameObject.activeSelf });
                    t.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Restores the saved states from the last recorded to the first, so for duplicate entries
        /// the earliest one recorded wins.
        /// </summary>
        private static void RestoreAllPossibleObjects()
        {
            for (int i = storedActiveStates.Count - 1; i >= 0; i--)
            {
                var state = storedActiveStates[i];
                if (state.go != null)
                    state.go.SetActive(state.wasActive);
            }
            // Cleared so a later restore does not reapply these states.
            storedActiveStates.Clear();
        }
    }
}
