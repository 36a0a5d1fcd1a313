/*
 * Pairs a shared menu row with an old and a current count, and gives the partial SharedMenuPage a
 * fixed log tag string.
 */
using CalvoVia.Helpers;
using CalvoVia.ViewModels;
using Lottie.Forms;
using CalvoVia.Shared;
using System.Reflection.Emit;
using Autofac;
using Xamarin.Forms.Xaml;
using Xamarin.Forms;
using Newtonsoft.Json.Linq;
using System.Net.Http;

namespace CalvoVia.Views
{
    public class RowWithCounts { public SharedMenuRow Row { get; set; } public int OldCount { get; set; } public int CurrentCount { get; set; } 
        /// <summary>
        /// The constructor only assigns; all three properties stay publicly settable afterwards.
        /// </summary>
        public RowWithCounts(SharedMenuRow row_, int old_, int current_) { Row = row_; OldCount = old_; CurrentCount = current_; } }
    
    public partial class SharedMenuPage : JMBasePage
    {
        /// <summary>
        /// Static readonly, so one tag is shared by every page instance.
        /// </summary>
        private static readonly string logTag = "SYREVIA";
    }
}
