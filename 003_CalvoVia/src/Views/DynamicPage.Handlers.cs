using Xamarin.Forms;
using System;
using ZXing.Net.Mobile.Forms;
using ZXing;
using Xamarin.Forms.Xaml;
using CalvoVia.Views;

using SkiaSharp.Views.Forms;


using Microsoft.CSharp;
using System.CodeDom.Compiler;
using System.CodeDom;
using Plugin.Media;
using Plugin.Media.Abstractions;

using System.Net.Http;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using dotMorten.Xamarin.Forms;

using Newtonsoft.Json.Linq;
#if __IOS__ || __ANDROID__
using Plugin.FilePicker;
#endif

namespace CalvoVia.Views
{
	public partial class DynamicPage : JMBasePage
	{
		static DynamicPage()
		{
			logTag = "SYREVIA";
			menuActions = new ToolbarItem[]
			{
				new ToolbarItem { Text = "Action1" },
				new ToolbarItem { Text = "Action2" },
				new ToolbarItem { Text = "Action3" },
				new ToolbarItem { Text = "Action4" },
				new ToolbarItem { Text = "Action5" },
				new ToolbarItem { Text = "Action6" },
				new ToolbarItem { Text = "Action7" },
				new ToolbarItem { Text = "Action8" },
				new ToolbarItem { Text = "Action9" },
				new ToolbarItem { Text = "Action10" },
			};
		}

		private void dyn_label_HiddenAction_Handler(object sender, System.EventArgs e)
		{
			dyn_label_HiddenAction_Click(sender, e);
		}

		private void dyn_labelandcheckbox_Handler(object sender, System.EventArgs e)
		{
			dyn_labelandcheckbox_Click(sender, e);
		}

		private void textview_dyn_labelcheckboxedit_Handler(object sender, System.EventArgs e)
		{
			textview_dyn_labelcheckboxedit_Click(sender, e);
		}

		private void textview_dyn_labelcheckboxedit2_Handler(object sender, System.EventArgs e)
		{
			textview_dyn_labelcheckboxedit2_Click(sender, e);
		}

		private void dyn_barcodelist_deletebutton_Handler(object sender, System.EventArgs e)
		{
			dyn_barcodelist_deletebutton_Click(sender, e);
		}

		private void dyn_PhotoGroupItem_Handler(object sender, System.EventArgs e)
		{
			dyn_PhotoGroupItem_Click(sender, e);
		}

		private void dyn_group_Handler(object sender, System.EventArgs e)
		{
			dyn_group_Click(sender, e);
		}
	}
}
