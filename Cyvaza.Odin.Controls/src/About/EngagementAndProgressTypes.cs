/*
 * Two enums: how an engagement is renewed, and a progress direction.
 */
namespace Cyvaza.Odin.Controls.About
{
    public enum EngagementType { Permanent, ManualRenew, AutoRenew }

    public enum ProgressType { Forward = 1, Backward = 2 }
}
