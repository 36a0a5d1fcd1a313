/*
 * A card frame loaded from compiled XAML that lets callers get or replace its named image field.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using CalvoVia.ViewModels;

namespace CalvoVia.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Dyn_PhotoGroupCard : Frame
	{
		public Dyn_PhotoGroupCard ()
		{
			// This call fills the generated image field, so the property returns null until it has
			// run.
			InitializeComponent ();
		}
		public Image Dyn_PhotoGroupCard_Image{
			get{return dyn_photogroupcard_image;}
			set{dyn_photogroupcard_image=value;}
		}
	}
}
