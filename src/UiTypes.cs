/*
 * Defines a contract pairing a window's background bitmap with a version number, plus an enum
 * naming three button styles; neither holds any logic.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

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
