/*
 * Declares two explicitly numbered enums: guide dialog choices and progress stages.
 */
namespace Dalvavel.UI.Forms;

internal enum Inavi3dGuideChoice
{
    Later = 0,
    SafeRoadOnly = 1,
    Start = 2,
    Skip = 3,
}

public enum InaviStage
{
    Preparing = 0,
    LoggingIn = 1,
    PickingDevice = 2,
}
