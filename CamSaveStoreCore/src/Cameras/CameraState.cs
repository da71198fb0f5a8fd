/*
 * Connection states a camera reports, plus three recording modes with fixed values.
 */
namespace CamSaveStore.Core.Cameras;

public enum CameraState
{
    Connecting,
    Live,
    AuthRejected,
    NoPicture,
    Stopped,
}

public enum RecordMode { Manual = 0, Motion = 1, Continuous = 2 }
