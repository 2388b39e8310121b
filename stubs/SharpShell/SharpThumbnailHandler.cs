// Stand-in for SharpShell's SharpThumbnailHandler: it offers the two calls that Windows Explorer
// makes on a thumbnail provider, without COM, so that a program can play Explorer's part.
using System.Drawing;
using SharpShell.Helpers;

namespace SharpShell.SharpThumbnailHandler
{
    /// <summary>
    /// Base class of a thumbnail handler.
    /// </summary>
    public abstract class SharpThumbnailHandler
    {
        /// <summary>
        /// The stream of the item that the host selected.
        /// </summary>
        protected ComStream SelectedItemStream { get; private set; }

        /// <summary>
        /// The host hands the handler the selected item's stream.
        /// </summary>
        public void Initialize(ComStream stream)
        {
            SelectedItemStream = stream;
        }

        /// <summary>
        /// The host asks for the thumbnail at a width; null means the handler draws none.
        /// </summary>
        public Bitmap GetThumbnail(uint width)
        {
            return GetThumbnailImage(width);
        }

        /// <summary>
        /// Draws the thumbnail of the selected item, or returns null.
        /// </summary>
        protected abstract Bitmap GetThumbnailImage(uint width);
    }
}
