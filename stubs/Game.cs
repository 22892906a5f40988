// Stand-in for the game's own types that the mod calls, with plain state behind them. The four
// methods the mod patches are kept from inlining, so Harmony's postfixes run on every call.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IModApi
{
    void InitMod(Mod mod);
}

public class Mod
{
    public string Path;
}

public class Entity : MonoBehaviour
{
}

public class EntityVehicle : Entity
{
    public string entityName;
}

public class EntityPlayerLocal : Entity
{
    public vp_FPCamera m_vp_FPCamera;
    public Entity AttachedToEntity;
    public bool firstPersonView = true;
    public bool cameraAttachedToPlayer = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachToEntity(Entity _other, int slot)
    {
        AttachedToEntity = _other;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Detach()
    {
        AttachedToEntity = null;
    }

    public void SetFirstPersonView(bool firstPerson, bool lerpCamera)
    {
        firstPersonView = firstPerson;
    }

    public void SetCameraAttachedToPlayer(bool attached)
    {
        cameraAttachedToPlayer = attached;
    }
}

public class vp_FPCamera : MonoBehaviour
{
    /// <summary>
    /// Where the game puts the camera on its parent every frame: the player's eyes.
    /// </summary>
    public static readonly Vector3 EyePosition = new Vector3(0f, 1.6f, 0f);

    public float m_Pitch;

    public Transform Transform => transform;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        transform.localPosition = EyePosition;
    }
}

public class Equipment
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireEventsForChangedSlots()
    {
    }
}

public struct CommandSenderInfo
{
}

public abstract class ConsoleCmdAbstract
{
    public abstract string getDescription();

    public abstract string getHelp();

    public abstract string[] getCommands();

    public abstract void Execute(List<string> args, CommandSenderInfo _senderInfo);
}

public class SdtdConsole
{
    public static readonly SdtdConsole Instance = new SdtdConsole();

    public void Output(string line)
    {
        Console.WriteLine(line);
    }
}
