/*
 * Defines a contract pairing a window's background bitmap with a version number, plus an enum
 * naming three button styles; neither holds any logic.
 */
using System.Drawing;

namespace SkinClubGiveawayDesktop {
    internal interface IBackdropHost {
        Bitmap Backdrop { get; }
        int BackdropVersion { get; }
    }

    /// <summary>
    /// With no explicit values, Ghost, Primary and Tab take 0, 1 and 2 in declared order.
    /// </summary>
    public enum UiButtonKind {
        Ghost,
        Primary,
        Tab
    }
}
