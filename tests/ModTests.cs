using System;
using System.Globalization;
using System.IO;
using System.Linq;
using GameStandIn;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace VehicleFirstPersonCamera.Tests
{
    /// <summary>
    /// The mod's state is static and its patches are per process, so one game loads a copy of
    /// the built mod folder once, and the tests run one after another, each starting on foot with
    /// the shipped offsets.
    /// </summary>
    public class ModTests
    {
        private static readonly string builtMod = FindBuiltMod();
        /// <summary>
        /// The process id keeps test runs in different processes from writing into the same
        /// temporary folder.
        /// </summary>
        private static readonly string modFolder = Path.Combine(Path.GetTempPath(), "vfpc-tests-" + Environment.ProcessId, "VehicleFirstPersonCamera");
        private static readonly string offsetsFile = Path.Combine(modFolder, "Features", "VehicleCameraOffsets.xml");
        /// <summary>
        /// C# runs static field initializers in textual order, so builtMod, modFolder and
        /// offsetsFile are set before LoadGame reads them; placed above them, LoadGame would see
        /// nulls.
        /// </summary>
        private static readonly Game game = LoadGame();

        /// <summary>
        /// Walks up from the test output folder, one parent per step, until an ancestor holds
        /// Mods/VehicleFirstPersonCamera/ModInfo.xml, and returns that mod folder.
        /// </summary>
        private static string FindBuiltMod()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Mods", "VehicleFirstPersonCamera", "ModInfo.xml")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "Mods", "VehicleFirstPersonCamera");
        }

        private static Game LoadGame()
        {
            // Only Features is created here, so every copied file must sit in the mod's root or in
            // Features for File.Copy to find its target folder.
            Directory.CreateDirectory(Path.Combine(modFolder, "Features"));
            foreach (string file in Directory.GetFiles(builtMod, "*", SearchOption.AllDirectories))
            {
                File.Copy(file, Path.Combine(modFolder, Path.GetRelativePath(builtMod, file)), true);
            }
            // The game gets the parent folder, so the copy is one of its subfolders with
            // ModInfo.xml and loads like any mod.
            return new Game(Path.GetDirectoryName(modFolder));
        }

        public ModTests()
        {
            // Exit first so a test that ended seated leaves the camera on the player; then the
            // shipped offsets replace any a test wrote or deleted, and rvc reloads them.
            game.Run("exit");
            File.Copy(Path.Combine(builtMod, "Features", "VehicleCameraOffsets.xml"), offsetsFile, true);
            game.Run("rvc");
        }

        private static void WriteOffsets(string offsets)
        {
            // Replaces the whole file with the given Offset elements under one root; Run also runs
            // a frame, so the new offsets apply within it.
            File.WriteAllText(offsetsFile, "<CameraOffsets>" + offsets + "</CameraOffsets>");
            game.Run("rvc");
        }

        private Transform Camera => game.camera.transform;

        private void AssertSeatView(string vehicle, string position)
        {
            Assert.Equal(vehicle, Camera.parent.name);
            // Compares text: Vector3.ToString prints at most two decimals and drops trailing
            // zeros, giving (0, 1.3, -0.3).
            Assert.Equal(position, Camera.localPosition.ToString());
        }

        private void AssertAllRestored()
        {
            Assert.Same(game.player.transform, Camera.parent);
            Assert.True(game.head.enabled && game.hair.enabled && game.headlamp.enabled && game.flashlight.enabled);
            Assert.True(game.dust.isPlaying);
            Assert.Same(game.player.transform, game.headlamp.transform.parent);
            Assert.Equal("(0, 1.8, 0.1)", game.headlamp.transform.localPosition.ToString());
            Assert.All(game.parts, part => Assert.True(part.activeSelf, part.name));
        }

        [Fact]
        public void LoadingTheModPatchesTheGameAndLeavesTheInputObject()
        {
            var patched = new[]
            {
                AccessTools.Method(typeof(EntityPlayerLocal), "AttachToEntity"),
                AccessTools.Method(typeof(EntityPlayerLocal), "Detach"),
                AccessTools.Method(typeof(vp_FPCamera), "LateUpdate"),
                AccessTools.Method(typeof(Equipment), "FireEventsForChangedSlots"),
            };
            // Single throws unless each method has exactly one postfix, and that postfix must
            // carry the mod's Harmony id.
            Assert.All(patched, method => Assert.Equal("com.vehicle.firstpersoncamera", Harmony.GetPatchInfo(method).Postfixes.Single().owner));
            GameObject manager = GameObject.All.Single(go => go.name == "VehicleCameraManager");
            Assert.Contains(manager.components, c => c.GetType().Name == "CameraToggleInput");
            Assert.Contains("rvc", game.commands.Keys);
        }

        [Fact]
        public void EnteringAListedVehicleGivesTheSeatView()
        {
            game.Run("enter vehicleMotorcycle");

            // The shipped file gives the motorcycle (0, 1.3, -0.3); the constructor restores that
            // file before each test.
            AssertSeatView("vehicleMotorcycle", "(0, 1.3, -0.3)");
            Assert.False(game.head.enabled || game.hair.enabled || game.headlamp.enabled);
            // The headlamp mesh is hidden but moved under the camera, while its light stays on and
            // active.
            Assert.Same(Camera, game.headlamp.transform.parent);
            Assert.False(game.flashlight.enabled || game.dust.isPlaying || game.dust.gameObject.activeSelf);
            Assert.True(game.headlampLight.enabled && game.headlampLight.gameObject.activeSelf);
        }

        [Fact]
        public void AnUnlistedVehicleKeepsTheGameCameraAndAnyOtherEntityChangesNothing()
        {
            // Called directly, without Run, so no frame follows; attaching to a plain Entity that
            // is not a vehicle must change nothing.
            game.player.AttachToEntity(new GameObject("crate").AddComponent<Entity>(), 0);
            AssertAllRestored();

            game.Run("enter vehicleCar");

            // An unlisted vehicle keeps the camera on the player with the head shown, yet
            // flashlight and dust are still switched off and their objects made inactive.
            Assert.Same(game.player.transform, Camera.parent);
            Assert.True(game.head.enabled);
            Assert.False(game.flashlight.enabled || game.dust.isPlaying);
            Assert.False(game.flashlight.gameObject.activeSelf || game.dust.gameObject.activeSelf);
        }

        [Fact]
        public void EveryFrameHoldsTheSeatOffsetAndLimitsThePitch()
        {
            game.Run("enter vehicleMotorcycle");

            // The pitch is set to 80 before the frame, and the LateUpdate postfix limits it to 45
            // (and -80 to -45) while the seat offset holds.
            game.Run("look 80");
            AssertSeatView("vehicleMotorcycle", "(0, 1.3, -0.3)");
            Assert.Equal(45f, game.camera.m_Pitch);
            game.Run("look -80");
            Assert.Equal(-45f, game.camera.m_Pitch);
        }

        [Fact]
        public void BackspaceAndMiddleButtonSwitchViewsOnlyInAListedVehicle()
        {
            game.Run("press backspace");
            Assert.Same(game.player.transform, Camera.parent);

            game.Run("enter vehicleMotorcycle");
            // In a listed vehicle, backspace goes back to the game camera at the eye position (0,
            // 1.6, 0) with the head shown; the middle button then returns to the seat view.
            game.Run("press backspace");
            Assert.Same(game.player.transform, Camera.parent);
            Assert.Equal("(0, 1.6, 0)", Camera.localPosition.ToString());
            Assert.True(game.head.enabled);
            game.Run("press middle");
            AssertSeatView("vehicleMotorcycle", "(0, 1.3, -0.3)");
            Assert.False(game.head.enabled);

            // In the unlisted car, the middle button must not give a seat view.
            game.Run("exit");
            game.Run("enter vehicleCar");
            game.Run("press middle");
            Assert.Same(game.player.transform, Camera.parent);
        }

        [Fact]
        public void ChangingEquipmentInAVehicleHidesLightsAndHeadGearAgain()
        {
            game.Run("enter vehicleMotorcycle");
            // equip turns flashlight, head and hair on and then fires the equipment event, whose
            // postfix must hide them again.
            game.Run("equip");

            Assert.False(game.head.enabled || game.hair.enabled);
            Assert.False(game.flashlight.enabled);
            Assert.True(game.headlampLight.enabled && game.headlampLight.gameObject.activeSelf);
        }

        [Fact]
        public void LeavingTheVehicleRestoresEverything()
        {
            game.Run("enter vehicleMotorcycle");
            game.Run("exit");

            AssertAllRestored();
        }

        [Fact]
        public void LeavingAfterAnEquipmentChangeRestoresTheHiddenObjects()
        {
            game.Run("enter vehicleMotorcycle");
            game.Run("equip");
            game.Run("exit");

            AssertAllRestored();
        }

        [Fact]
        public void ReloadingTakesTheNewOffsetOnTheNextFrame()
        {
            game.Run("enter vehicleMotorcycle");

            // The reload and its frame run while seated, so (0.5, 2.5, 1) must replace the old
            // offset without leaving the vehicle.
            WriteOffsets("<Offset name=\"vehicleMotorcycle\" x=\"0.5\" y=\"2.5\" z=\"1\" />");

            AssertSeatView("vehicleMotorcycle", "(0.5, 2.5, 1)");
        }

        [Fact]
        public void OffsetsAreReadTheSameUnderACommaDecimalCulture()
        {
            CultureInfo before = CultureInfo.CurrentCulture;
            // This is a copy of the invariant culture with comma and point swapped. The finally
            // block restores the culture even if Run throws.
            var commaDecimal = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            commaDecimal.NumberFormat.NumberDecimalSeparator = ",";
            commaDecimal.NumberFormat.NumberGroupSeparator = ".";
            try
            {
                CultureInfo.CurrentCulture = commaDecimal;
                game.Run("rvc");
            }
            finally
            {
                CultureInfo.CurrentCulture = before;
            }

            // This runs after the culture is back, so it checks the values read during the reload:
            // the truck's shipped offset must come out as (-0.4, 1.5, 0.2).
            game.Run("enter vehicle4x4Truck");
            AssertSeatView("vehicle4x4Truck", "(-0.4, 1.5, 0.2)");
        }

        [Fact]
        public void AnOffsetWithoutANameIsSkippedAndAMissingCoordinateIsZero()
        {
            // The first Offset has no name, and the second has only y, so the motorcycle must sit
            // at (0, 2, 0).
            WriteOffsets("<Offset x=\"1\" y=\"1\" z=\"1\" /><Offset name=\"vehicleMotorcycle\" y=\"2\" />");

            // enter alone makes a vehicle with no name, which must keep the game camera, so the
            // nameless offset was not stored.
            game.Run("enter");
            Assert.Same(game.player.transform, Camera.parent);
            game.Run("enter vehicleMotorcycle");
            AssertSeatView("vehicleMotorcycle", "(0, 2, 0)");
        }

        [Fact]
        public void AMissingOffsetsFileLeavesNoOffsets()
        {
            // With the file gone, rvc must drop the offsets read earlier, so even the motorcycle
            // keeps the game camera.
            File.Delete(offsetsFile);
            game.Run("rvc");

            game.Run("enter vehicleMotorcycle");
            Assert.Same(game.player.transform, Camera.parent);
        }
    }
}
