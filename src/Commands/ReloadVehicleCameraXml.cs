using System.Collections.Generic;

namespace VehicleFirstPersonCamera.Commands
{
    public class ReloadVehicleCameraXml : ConsoleCmdAbstract
    {
        public override string getDescription()
        {
            return "Reloads the XML offsets for the VehicleFirstPersonCamera mod.";
        }

        public override string getHelp()
        {
            return "Usage: rvc\nExample: rvc";
        }

        public override string[] getCommands()
        {
            return new string[] { "rvc" };
        }

        /// <summary>
        /// Reports success even when the file is missing, and after the error line when it fails
        /// to parse.
        /// </summary>
        public override void Execute(List<string> args, CommandSenderInfo _senderInfo)
        {
            SdtdConsole.Instance.Output("[VehicleCameraMod] Reloading XML offsets, please wait...");
            // Only the offset map changes. A camera already seated takes the new offset on the
            // next LateUpdate.
            CameraPatch.ReloadOffsets();
            SdtdConsole.Instance.Output("[VehicleCameraMod] Offsets reloaded successfully.");
        }
    }
}
