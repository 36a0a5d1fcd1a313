// Stand-in for Lottie.Forms AnimationView: an animation named by file, played and stopped by the app.
// Nothing is drawn; the view keeps which animation it shows and whether it is playing.
using System;
using Xamarin.Forms;

namespace Lottie.Forms
{
    public enum AnimationSource
    {
        AssetOrBundle,
        Url,
        Json,
        EmbeddedResource,
        Stream
    }

    public enum RepeatMode
    {
        Infinite,
        Restart,
        Reverse
    }

    public class AnimationView : View
    {
        public static readonly BindableProperty AnimationProperty = BindableProperty.Create(nameof(Animation), typeof(object), typeof(AnimationView), null);
        public static readonly BindableProperty AnimationSourceProperty = BindableProperty.Create(nameof(AnimationSource), typeof(AnimationSource), typeof(AnimationView), AnimationSource.AssetOrBundle);
        /// <summary>
        /// AutoPlay, RepeatMode and CacheComposition are only stored here. Nothing starts playing
        /// on its own, and IsAnimating changes only through PlayAnimation and StopAnimation,
        /// whereas in Lottie.Forms AutoPlay starts the animation once it has loaded.
        /// </summary>
        public static readonly BindableProperty AutoPlayProperty = BindableProperty.Create(nameof(AutoPlay), typeof(bool), typeof(AnimationView), true);
        public static readonly BindableProperty CacheCompositionProperty = BindableProperty.Create(nameof(CacheComposition), typeof(bool), typeof(AnimationView), true);
        public static readonly BindableProperty RepeatModeProperty = BindableProperty.Create(nameof(RepeatMode), typeof(RepeatMode), typeof(AnimationView), RepeatMode.Restart);
        public static readonly BindableProperty IsAnimatingProperty = BindableProperty.Create(nameof(IsAnimating), typeof(bool), typeof(AnimationView), false);

        public object Animation { get => GetValue(AnimationProperty); set => SetValue(AnimationProperty, value); }
        public AnimationSource AnimationSource { get => (AnimationSource)GetValue(AnimationSourceProperty); set => SetValue(AnimationSourceProperty, value); }
        public bool AutoPlay { get => (bool)GetValue(AutoPlayProperty); set => SetValue(AutoPlayProperty, value); }
        public bool CacheComposition { get => (bool)GetValue(CacheCompositionProperty); set => SetValue(CacheCompositionProperty, value); }
        public RepeatMode RepeatMode { get => (RepeatMode)GetValue(RepeatModeProperty); set => SetValue(RepeatModeProperty, value); }
        public bool IsAnimating => (bool)GetValue(IsAnimatingProperty);

        public event EventHandler OnPlayAnimation;
        public event EventHandler OnStopAnimation;

        public void PlayAnimation()
        {
            SetValue(IsAnimatingProperty, true);
            OnPlayAnimation?.Invoke(this, EventArgs.Empty);
        }

        public void StopAnimation()
        {
            SetValue(IsAnimatingProperty, false);
            OnStopAnimation?.Invoke(this, EventArgs.Empty);
        }
    }
}
