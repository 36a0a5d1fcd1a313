/*
 * Holds a WebView reference on a tracked control and adds no value handling of its own.
 */
using Xamarin.Forms;

using SYREVIA.Core.Shared;
using SYREVIA.ScriptLibrary;

namespace CalvoVia.Shared
{
    public class UIDSTaggedControl_WebView : UIDSTrackedControl
    {
        public WebView webview { get; set; } = null;
    }
}
