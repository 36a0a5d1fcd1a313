// Stands in for Android.App.Application (Mono.Android): the app's process-wide context.
using Android.Content;

namespace Android.App
{
    public class Application : Context
    {
        private static Application current;

        public Application()
        {
            current = this;
        }

        // The application's context; Android creates the Application before anything else runs, so there always is one.
        public static Context Context
        {
            get
            {
                if (current == null)
                {
                    new Application();
                }
                return current;
            }
        }
    }
}
