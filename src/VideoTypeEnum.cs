/*
 * Names the three receive modes; Program maps its MODE argument onto them, defaulting to Backend.
 */
namespace Lib.FrameReceiveEngine;

public enum VideoTypeEnum
{
    Backend,
    BackendProxy,
    Plugin
}
