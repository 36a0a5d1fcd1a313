// Stand-in for Xamarin.Forms Page, ContentPage and NavigationPage (Xamarin.Forms.Core): toolbar items,
// OnAppearing/OnDisappearing as pages come and go, back-button handling, DisplayAlert/DisplayActionSheet
// that wait for the host's answer, and NavigationPage's stack with its attached HasNavigationBar.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;
using Xamarin.Forms.PlatformConfiguration;

namespace Xamarin.Forms
{
    public class Page : VisualElement
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(Page), null);
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Page), default(Thickness));
        public static readonly BindableProperty IsBusyProperty = BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(Page), false);

        readonly ElementCollection<ToolbarItem> toolbarItems;
        bool hasAppeared;

        public Page()
        {
            toolbarItems = new ElementCollection<ToolbarItem>(this);
        }

        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public bool IsBusy { get => (bool)GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }
        public IList<ToolbarItem> ToolbarItems => toolbarItems;

        public event EventHandler Appearing;
        public event EventHandler Disappearing;

        internal override IEnumerable<Element> LogicalChildren => base.LogicalChildren.Concat(toolbarItems);

        public Task DisplayAlert(string title, string message, string cancel) =>
            AlertQueue.Open(this, title, message, false, new[] { cancel }, cancel);

        public async Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            var answer = await AlertQueue.Open(this, title, message, false, new[] { accept, cancel }, cancel);
            return answer == accept && accept != null;
        }

        public Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons)
        {
            var all = new List<string>();
            if (destruction != null) all.Add(destruction);
            if (buttons != null) all.AddRange(buttons.Where(b => b != null));
            if (cancel != null) all.Add(cancel);
            return AlertQueue.Open(this, title, null, true, all, cancel);
        }

        protected virtual void OnAppearing()
        {
        }

        protected virtual void OnDisappearing()
        {
        }

        /// <summary>
        /// This stub always returns false. In Xamarin.Forms, a page whose parent is the Application
        /// and that is not its MainPage (that is, a modal page) pops itself off the modal stack and
        /// returns true.
        /// </summary>
        protected virtual bool OnBackButtonPressed() => false;

        public bool SendBackButtonPressed() => OnBackButtonPressed();

        public void SendAppearing()
        {
            if (hasAppeared) return;
            hasAppeared = true;
            OnAppearing();
            Appearing?.Invoke(this, EventArgs.Empty);
        }

        public void SendDisappearing()
        {
            if (!hasAppeared) return;
            hasAppeared = false;
            OnDisappearing();
            Disappearing?.Invoke(this, EventArgs.Empty);
        }

        internal bool HasAppeared => hasAppeared;

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
        }

        public IPlatformElementConfiguration<T, Page> On<T>() where T : IConfigPlatform => new PlatformElementConfiguration<T, Page>(this);
    }

    [ContentProperty("Content")]
    public class ContentPage : Page
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentPage), null,
            propertyChanged: (bindable, oldValue, newValue) => ((ContentPage)bindable).ContentChanged((View)oldValue, (View)newValue));

        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }

        internal override IEnumerable<Element> LogicalChildren =>
            Content == null ? base.LogicalChildren : new Element[] { Content }.Concat(base.LogicalChildren);

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
        }

        void ContentChanged(View oldValue, View newValue)
        {
            if (oldValue != null) OnChildRemoved(oldValue);
            if (newValue != null) OnChildAdded(newValue);
            LayoutEngine.Invalidate();
        }
    }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(Page page)
        {
            Page = page;
        }

        public Page Page { get; }
    }

    public class NavigationPage : Page
    {
        public static readonly BindableProperty HasNavigationBarProperty = BindableProperty.CreateAttached("HasNavigationBar", typeof(bool), typeof(NavigationPage), true);
        public static readonly BindableProperty HasBackButtonProperty = BindableProperty.CreateAttached("HasBackButton", typeof(bool), typeof(NavigationPage), true);
        public static readonly BindableProperty BarBackgroundColorProperty = BindableProperty.Create(nameof(BarBackgroundColor), typeof(Color), typeof(NavigationPage), Color.Default);
        public static readonly BindableProperty BarTextColorProperty = BindableProperty.Create(nameof(BarTextColor), typeof(Color), typeof(NavigationPage), Color.Default);

        readonly List<Page> stack = new List<Page>();

        public NavigationPage()
        {
        }

        public NavigationPage(Page root)
        {
            Add(root, stack.Count);
        }

        public static bool GetHasNavigationBar(BindableObject page) => (bool)page.GetValue(HasNavigationBarProperty);
        public static void SetHasNavigationBar(BindableObject page, bool value) => page.SetValue(HasNavigationBarProperty, value);
        public static bool GetHasBackButton(Page page) => (bool)page.GetValue(HasBackButtonProperty);
        public static void SetHasBackButton(Page page, bool value) => page.SetValue(HasBackButtonProperty, value);

        public Color BarBackgroundColor { get => (Color)GetValue(BarBackgroundColorProperty); set => SetValue(BarBackgroundColorProperty, value); }
        public Color BarTextColor { get => (Color)GetValue(BarTextColorProperty); set => SetValue(BarTextColorProperty, value); }

        public Page CurrentPage => stack.LastOrDefault();
        public Page RootPage => stack.FirstOrDefault();
        internal IReadOnlyList<Page> Stack => stack;

        public event EventHandler<NavigationEventArgs> Pushed;
        public event EventHandler<NavigationEventArgs> Popped;
        public event EventHandler<NavigationEventArgs> PoppedToRoot;

        internal override IEnumerable<Element> LogicalChildren => stack.Cast<Element>().Concat(base.LogicalChildren);

        public Task PushAsync(Page page) => PushAsync(page, true);

        public Task PushAsync(Page page, bool animated)
        {
            if (page == null) throw new ArgumentNullException(nameof(page));
            if (stack.Contains(page)) throw new InvalidOperationException("Page must not already have a parent.");
            Add(page, stack.Count);
            Pushed?.Invoke(this, new NavigationEventArgs(page));
            return PageVisibility.RefreshSoon();
        }

        public Task<Page> PopAsync() => PopAsync(true);

        public Task<Page> PopAsync(bool animated)
        {
            if (stack.Count <= 1) return Task.FromResult<Page>(null);
            var page = stack[stack.Count - 1];
            Remove(page);
            Popped?.Invoke(this, new NavigationEventArgs(page));
            return PageVisibility.RefreshSoon().ContinueWith(t => page, TaskScheduler.Default);
        }

        public Task PopToRootAsync() => PopToRootAsync(true);

        public Task PopToRootAsync(bool animated)
        {
            if (stack.Count <= 1) return Task.CompletedTask;
            var popped = stack.Skip(1).ToList();
            foreach (var page in popped) Remove(page);
            // The arguments carry only the root page here. Xamarin.Forms raises this event with
            // PoppedToRootEventArgs, which also lists the popped pages, so a handler that casts to
            // that type will not find them here.
            PoppedToRoot?.Invoke(this, new NavigationEventArgs(RootPage));
            return PageVisibility.RefreshSoon();
        }

        internal void InsertPageBefore(Page page, Page before)
        {
            int index = stack.IndexOf(before);
            if (index < 0) throw new ArgumentException("before must be a child of the NavigationPage", nameof(before));
            if (stack.Contains(page)) throw new ArgumentException("Cannot insert page which is already in the navigation stack");
            Add(page, index);
        }

        internal void RemovePage(Page page)
        {
            if (!stack.Contains(page)) throw new ArgumentException("Page to remove must be contained on this Navigation Page");
            if (page == CurrentPage && stack.Count > 1)
            {
                Remove(page);
                PageVisibility.RefreshSoon();
                return;
            }
            if (page == RootPage && stack.Count == 1) throw new InvalidOperationException("Cannot remove root page when it is also the currently displayed page.");
            Remove(page);
        }

        protected override bool OnBackButtonPressed()
        {
            var current = CurrentPage;
            if (current != null && current.SendBackButtonPressed()) return true;
            if (stack.Count > 1)
            {
                PopAsync();
                return true;
            }
            return base.OnBackButtonPressed();
        }

        void Add(Page page, int index)
        {
            stack.Insert(index, page);
            page.NavigationProxy.Owner = this;
            OnChildAdded(page);
        }

        void Remove(Page page)
        {
            stack.Remove(page);
            page.NavigationProxy.Owner = null;
            OnChildRemoved(page);
        }
    }

    public interface INavigation
    {
        IReadOnlyList<Page> NavigationStack { get; }
        IReadOnlyList<Page> ModalStack { get; }
        void InsertPageBefore(Page page, Page before);
        Task<Page> PopAsync();
        Task<Page> PopAsync(bool animated);
        Task<Page> PopModalAsync();
        Task<Page> PopModalAsync(bool animated);
        Task PopToRootAsync();
        Task PopToRootAsync(bool animated);
        Task PushAsync(Page page);
        Task PushAsync(Page page, bool animated);
        Task PushModalAsync(Page page);
        Task PushModalAsync(Page page, bool animated);
        void RemovePage(Page page);
    }
}

namespace Xamarin.Forms.Internals
{
    // A page's Navigation: the stack of the NavigationPage that holds it, and the application's modal stack.
    sealed class NavigationProxy : INavigation
    {
        readonly NavigableElement element;

        public NavigationProxy(NavigableElement element)
        {
            this.element = element;
        }

        public NavigationPage Owner { get; set; }

        NavigationPage Stack
        {
            get
            {
                if (Owner != null) return Owner;
                if (element is NavigationPage navigationPage) return navigationPage;
                for (var parent = element.Parent; parent != null; parent = parent.Parent)
                    if (parent is NavigationPage found) return found;
                return null;
            }
        }

        NavigationPage Required =>
            Stack ?? throw new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");

        public IReadOnlyList<Page> NavigationStack => Stack?.Stack ?? new List<Page>();
        public IReadOnlyList<Page> ModalStack => ModalPages.Stack;

        public void InsertPageBefore(Page page, Page before) => Required.InsertPageBefore(page, before);
        public Task<Page> PopAsync() => PopAsync(true);
        public Task<Page> PopAsync(bool animated) => Required.PopAsync(animated);
        public Task<Page> PopModalAsync() => PopModalAsync(true);
        public Task<Page> PopModalAsync(bool animated) => ModalPages.Pop();
        public Task PopToRootAsync() => PopToRootAsync(true);
        public Task PopToRootAsync(bool animated) => Required.PopToRootAsync(animated);
        public Task PushAsync(Page page) => PushAsync(page, true);
        public Task PushAsync(Page page, bool animated) => Required.PushAsync(page, animated);
        public Task PushModalAsync(Page page) => PushModalAsync(page, true);
        public Task PushModalAsync(Page page, bool animated) => ModalPages.Push(page);
        public void RemovePage(Page page) => Required.RemovePage(page);
    }

    // The modal pages over the application's MainPage, newest last.
    static class ModalPages
    {
        static readonly List<Page> stack = new List<Page>();

        public static IReadOnlyList<Page> Stack => stack;

        public static Task Push(Page page)
        {
            if (page == null) throw new ArgumentNullException(nameof(page));
            stack.Add(page);
            page.Parent = Application.Current;
            return PageVisibility.RefreshSoon();
        }

        public static Task<Page> Pop()
        {
            if (stack.Count == 0) throw new InvalidOperationException("PopModalAsync failed because modal stack is currently empty.");
            var page = stack[stack.Count - 1];
            stack.RemoveAt(stack.Count - 1);
            page.Parent = null;
            return PageVisibility.RefreshSoon().ContinueWith(t => page, TaskScheduler.Default);
        }

        public static void Clear() => stack.Clear();
    }

    // Which pages are on screen: the newest modal page, else the application's MainPage, down through each
    // NavigationPage's current page. Pages that leave get OnDisappearing, pages that come get OnAppearing.
    static class PageVisibility
    {
        static List<Page> shown = new List<Page>();

        public static IReadOnlyList<Page> Shown => shown;

        public static void Refresh()
        {
            var now = new List<Page>();
            var app = Application.Current;
            Page top = ModalPages.Stack.Count > 0 ? ModalPages.Stack[ModalPages.Stack.Count - 1] : (app != null && app.IsAttached ? app.MainPage : null);
            for (var page = top; page != null; page = (page as NavigationPage)?.CurrentPage)
                now.Add(page);
            var leaving = shown.Where(p => !now.Contains(p)).Reverse().ToList();
            var coming = now.Where(p => !shown.Contains(p)).ToList();
            shown = now;
            foreach (var page in leaving) page.SendDisappearing();
            foreach (var page in coming) page.SendAppearing();
            LayoutEngine.Invalidate();
        }

        static readonly List<TaskCompletionSource<bool>> waiting = new List<TaskCompletionSource<bool>>();

        // after a navigation: the pages change on the UI loop once the current handler is done (as the platform
        // does when its transition ends); the task completes then
        public static Task RefreshSoon()
        {
            if (!UiLoop.IsRunning)
            {
                Refresh();
                return Task.CompletedTask;
            }
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            bool post;
            lock (waiting)
            {
                post = waiting.Count == 0;
                waiting.Add(done);
            }
            if (post)
                UiLoop.Post(() =>
                {
                    List<TaskCompletionSource<bool>> finished;
                    lock (waiting)
                    {
                        finished = waiting.ToList();
                        waiting.Clear();
                    }
                    try
                    {
                        Refresh();
                    }
                    finally
                    {
                        foreach (var completion in finished) completion.TrySetResult(true);
                    }
                });
            return done.Task;
        }

        public static void Reset()
        {
            shown = new List<Page>();
            lock (waiting) waiting.Clear();
        }
    }
}
