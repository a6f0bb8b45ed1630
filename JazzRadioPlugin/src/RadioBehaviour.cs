using System;
using UnityEngine;

namespace JazzRadio.Plugin;

/// <summary>
/// MonoBehaviour hosting the controller. Tick/Draw are guarded inside RadioController, so OnGUI
/// never throws into Unity.
/// </summary>
public sealed class RadioBehaviour : MonoBehaviour
{
    /// <summary>
    /// Static because IL2CPP-injected components are created by Unity, leaving no constructor to
    /// pass the controller through.
    /// </summary>
    internal static RadioController? Controller { get; set; }

    // IL2CPP-injected types need this pointer constructor.
    public RadioBehaviour(IntPtr pointer) : base(pointer)
    {
    }

    public void Update() => Controller?.Tick();
    public void OnGUI() => Controller?.Draw();
    /// <summary>
    /// Dispose is idempotent, so this may coincide with Unload or process exit.
    /// </summary>
    public void OnDestroy() => Controller?.Dispose();
}
