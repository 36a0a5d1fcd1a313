/*
 * Holds one photo entry: a thumbnail image with group and reference strings, and a HasImage flag
 * that starts false until a caller sets it.
 */
using Xamarin.Forms;

using SYREVIA.Core.Shared;
using SYREVIA.ScriptLibrary;

namespace CalvoVia.Shared
{
    public class Photogroup_photoitem
    {
        public Photogroup_photoitem()
        {
            this.HasImage = false;
        }

        public bool HasImage { get; set; }
        public Image Thumbnail { get; set; }
        public string ImageGroup { get; set; }
        public string ImageRef { get; set; }
    }
}
