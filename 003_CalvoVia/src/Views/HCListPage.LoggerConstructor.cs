/*
 * Builds the page's view in its constructor, tracing entry and logging any failure of the view
 * setup as fatal instead of letting it leave the constructor.
 */
using CalvoVia.Logging;
using System;
using Xamarin.Forms;
using Database = SYREVIA.Core.Database;

namespace CalvoVia.Views
{
    public partial class HCListPage : JMBasePage
    {
        // View Methods

        public HCListPage()
        {
            // The logger is set first so that the entry trace and any setup error can be recorded.
            _logger = LogManager.GetCurrentClassLogger();
            _logger.Trace("TRACE", "Entered HCListPage Constructor");
            try
            {
                InitializeComponent();
            }
            catch (Exception Ex)
            {
                var CodeErr1 = Ex.Message;
                var CodeErrTrace = Ex.StackTrace;
                // Message and stack trace go out as two separate fatal entries, each carrying the
                // exception.
                _logger.Fatal(Ex, "Constructor ERROR - {0}", CodeErr1);
                _logger.Fatal(Ex, "Constructor ERROR: Tracetrace {0}", CodeErrTrace);
            }
        }
    }
}
