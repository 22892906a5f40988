/*
 * Mod entry point. It records the mod folder and hooks CameraPatch handlers as Harmony postfixes
 * on player attach and detach, camera LateUpdate and equipment changes. It also starts a
 * persistent object that polls the toggle input.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace VehicleFirstPersonCamera
{
    public class VehicleCameraMod : IModApi
    {
        public static string modFolderPath;

        public void InitMod(Mod mod)
        {
            var harmony = new Harmony("com.vehicle.firstpersoncamera");

            // Set before any patch can run, since CameraPatch builds configPath from it when first
            // used.
            modFolderPath = mod.Path;

            harmony.Patch(
                AccessTools.Method(typeof(EntityPlayerLocal), "AttachToEntity"),
                postfix: new HarmonyMethod(typeof(CameraPatch), nameof(CameraPatch.OnAttachToVehicle))
            );

            harmony.Patch(
                AccessTools.Method(typeof(EntityPlayerLocal), "Detach"),
                postfix: new HarmonyMethod(typeof(CameraPatch), nameof(CameraPatch.OnDetachFromVehicle))
            );

            harmony.Patch(
                AccessTools.Method(typeof(vp_FPCamera), "LateUpdate"),
                postfix: new HarmonyMethod(typeof(CameraPatch), nameof(CameraPatch.OnLateUpdate))
            );

            harmony.Patch(
                AccessTools.Method(typeof(Equipment), "FireEventsForChangedSlots"),
                postfix: new HarmonyMethod(typeof(CameraPatch), nameof(CameraPatch.OnEquipmentChanged))
            );

            GameObject obj = new GameObject("VehicleCameraManager");
            obj.AddComponent<CameraToggleInput>();
            // Kept across scene loads so the toggle input keeps being polled.
            UnityEngine.Object.DontDestroyOnLoad(obj);
        }
    }

    public class CameraToggleInput : MonoBehaviour
    {
        private void Update()
        {
            // Outside a vehicle with an offset entry, a press does nothing.
            if (
                Input.GetKeyDown(KeyCode.Backspace) ||
                Input.GetMouseButtonDown(2) // Middle mouse button
            )
            {
                CameraPatch.ToggleCameraModeInVehicle();
            }
        }
    }
}
