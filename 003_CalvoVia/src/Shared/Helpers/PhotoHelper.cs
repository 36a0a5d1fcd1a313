/*
 * Runs a photo capture as a pushed page and reports back through a callback that carries the
 * page's OK flag and the caller's own start arguments, so the caller can tell which photo the
 * result is for.
 */
using System;
using CalvoVia.Views;
using Xamarin.Forms;

namespace CalvoVia.Shared.Helpers
{
    public class PhotoStartArgs
    {
        public string Reference1 { get; set; }
        public string Reference2 { get; set; }
    }

    public class PhotoResultEventArgs : EventArgs
    {
        public bool ResultIsOK { get; set; }
        public PhotoStartArgs StartArgs { get; set; }
    }

    public delegate void PhotoResultEventHandler(object sender, PhotoResultEventArgs e);

    // takes one photo through PhotoPage (which leaves it in the global variable PHOTO and its file in PhotoTakenFullFilename)
    public static class PhotoHelper
    {
        public static void StartPhoto(PhotoStartArgs startArgs, PhotoResultEventHandler onResult)
        {
            var page = new PhotoPage(new JM5FormStartArgs(JMProcess.Photomaybe, "", "", "", SYREVIA.Core.Shared.Models.StatusStackBackFlowType.Classic));
            page.OnJM5FormClose += async (sender, e) =>
            {
                // The photo page is popped before onResult runs, so the callback sees the calling
                // page on top again.
                await Application.Current.MainPage.Navigation.PopAsync();
                onResult(sender, new PhotoResultEventArgs { ResultIsOK = e.ResultIsOK, StartArgs = startArgs });
            };
            // The close handler is attached before the push; the push is not awaited, so
            // StartPhoto returns at once and the result arrives only through the handler.
            Application.Current.MainPage.Navigation.PushAsync(page);
        }
    }
}
