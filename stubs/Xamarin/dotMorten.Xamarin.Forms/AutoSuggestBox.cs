// Stand-in for dotMorten.Xamarin.Forms AutoSuggestBox: a text box with suggestions; the app reads and sets Text
// and sets its TextColor.
using Xamarin.Forms;

namespace dotMorten.Xamarin.Forms
{
    public class AutoSuggestBox : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(AutoSuggestBox), "", BindingMode.TwoWay);

        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(AutoSuggestBox), Color.Default);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
    }
}
