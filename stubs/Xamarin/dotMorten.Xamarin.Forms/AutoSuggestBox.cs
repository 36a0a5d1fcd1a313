// Stand-in for dotMorten.Xamarin.Forms AutoSuggestBox: a text box with suggestions; the app reads and sets Text.
using Xamarin.Forms;

namespace dotMorten.Xamarin.Forms
{
    public class AutoSuggestBox : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(AutoSuggestBox), "", BindingMode.TwoWay);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    }
}
