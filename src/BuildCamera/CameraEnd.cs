namespace BuildCamera;

/// <summary>Why the camera came back to its player.</summary>
public enum CameraEnd
{
    Asked,
    Escape,
    Died,
    Teleported,
    Hurt,
    ViewTaken,
    HostRule
}

/// <summary>Where the camera may be on a trip.</summary>
internal interface ICameraBounds
{
    /// <summary>The nearest allowed point to <paramref name="point"/>.</summary>
    UnityEngine.Vector3 Clamp(UnityEngine.Vector3 point);
}
