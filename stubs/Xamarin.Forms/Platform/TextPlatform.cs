// Part of the Xamarin.Forms stand-in: the text platform (the phone's screen and touch): one main-thread loop, the
// screen rendered as text, typed commands acting on the controls, pending alerts and file pickers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms.Platform.Text
{
    public sealed class TextPlatform
    {
        static readonly List<Page> overlays = new List<Page>();
        static readonly List<Alert> alerts = new List<Alert>();
        static readonly List<string> printed = new List<string>();
        static readonly object outputLock = new object();
        static MainLoop loop;
        static TextPlatform current;
        static TextWriter output;
        static FileRequest fileRequest;

        readonly MainLoop ownLoop;

        TextPlatform(MainLoop loop)
        {
            ownLoop = loop;
        }

        internal static IList<Page> OverlayPages => overlays;
        internal static bool IsInvokeRequired => loop != null && Thread.CurrentThread != loop.Thread;

        /// <summary>Posts to the main loop; with no platform started the action runs at once; after Quit it is dropped.</summary>
        internal static void Post(Action action)
        {
            MainLoop target = loop;
            if (target == null)
            {
                if (current == null)
                    action();
                return;
            }
            target.Post(_ => action(), null);
        }

        internal static Task<bool> AlertCore(string title, string message, string accept, string cancel)
        {
            var alert = new Alert(title, message, accept, cancel);
            lock (alerts)
                alerts.Add(alert);
            return alert.Answer.Task;
        }

        internal static Task<string> RequestFileCore(string title)
        {
            var request = new FileRequest(title);
            Interlocked.Exchange(ref fileRequest, request)?.Path.TrySetResult(null);
            return request.Path.Task;
        }

        internal static void PrintCore(string line)
        {
            lock (printed)
                printed.Add(line);
            Write(line);
        }

        internal static string NameOfCore(Element element) => NameOf(element);

        internal static string TextOfCore(Element element) => string.Join(" | ", Visible(element).SelectMany(LinesOf));

        public static TextPlatform Start(Func<Application> createApp, TextWriter output = null)
        {
            current?.Quit();
            Application.Current = null;
            lock (overlays)
                overlays.Clear();
            lock (alerts)
                alerts.Clear();
            lock (printed)
                printed.Clear();
            fileRequest = null;
            DependencyService.Reset();
            TextPlatform.output = output;
            loop = new MainLoop(e => PrintCore($"Unhandled exception: {e.GetType().Name}: {e.Message}"));
            var platform = current = new TextPlatform(loop);
            Exception failure = platform.OnLoop(() =>
            {
                try
                {
                    Application app = createApp();
                    Application.Current = app;
                    app.IsShown = true;
                    app.MainPage?.SendAppearing();
                    app.SendStart();
                    return null;
                }
                catch (Exception e)
                {
                    return e;
                }
            }, TimeSpan.FromMinutes(1));
            if (failure != null)
            {
                platform.Quit();
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
            platform.Settle();
            return platform;
        }

        public string Screen => OnLoop(Render, TimeSpan.FromSeconds(30)) ?? "(the main thread does not answer)";

        public IReadOnlyList<string> Printed
        {
            get
            {
                lock (printed)
                    return printed.ToList();
            }
        }

        /// <summary>Runs one typed command on the main loop, lets it settle, returns what it said and the screen.</summary>
        public string Execute(string command)
        {
            command = command.Trim();
            string verb = command.Split(' ')[0].ToLowerInvariant();
            string argument = command.Substring(verb.Length).Trim();
            string said = null;
            if (verb == "quit")
            {
                Quit();
                return "Bye.";
            }
            if (verb == "wait")
            {
                if (double.TryParse(argument, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double seconds))
                    Thread.Sleep(TimeSpan.FromSeconds(seconds));
                else
                    said = "Usage: wait <seconds>";
            }
            else if (verb != "show")
            {
                said = OnLoop(() => Dispatch(verb, argument), TimeSpan.FromSeconds(60)) ?? "";
            }
            Settle();
            return string.IsNullOrEmpty(said) ? Screen : said + "\n" + Screen;
        }

        public bool WaitFor(Func<string, bool> screen, TimeSpan timeout)
        {
            var clock = Stopwatch.StartNew();
            while (true)
            {
                if (screen(Screen))
                    return true;
                if (clock.Elapsed >= timeout)
                    return false;
                Thread.Sleep(100);
            }
        }

        /// <summary>Prints the screen, then runs one command a line, printing after each, until quit or the end of input.</summary>
        public void Run(TextReader input)
        {
            if (output == null)
                output = Console.Out;
            Write(Screen);
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                Write("> " + line);
                Write(Execute(line));
                if (line.Equals("quit", StringComparison.OrdinalIgnoreCase))
                    return;
            }
            Quit();
        }

        public void Quit()
        {
            ownLoop.Stop();
            if (loop == ownLoop)
                loop = null;
        }

        static void Write(string text)
        {
            lock (outputLock)
                output?.WriteLine(text);
        }

        T OnLoop<T>(Func<T> work, TimeSpan timeout) where T : class
        {
            if (Thread.CurrentThread == ownLoop.Thread)
                return work();
            T result = null;
            Exception failure = null;
            var done = new ManualResetEventSlim();
            ownLoop.Post(_ =>
            {
                try
                {
                    result = work();
                }
                catch (Exception e)
                {
                    failure = e;
                }
                finally
                {
                    done.Set();
                }
            }, null);
            if (!done.Wait(timeout))
                return null;
            if (failure != null)
                return (failure.GetType().Name + ": " + failure.Message) as T;
            return result;
        }

        /// <summary>Processes posted work until about 200 ms pass with nothing new (at most about 1.5 s).</summary>
        void Settle()
        {
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < 1500)
            {
                if (ownLoop.QuietFor >= TimeSpan.FromMilliseconds(200))
                    return;
                Thread.Sleep(10);
            }
        }

        // ---- the screen ----

        static string Render()
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    var lines = new List<string>();
                    Page popup = TopPopup();
                    if (popup != null)
                    {
                        lines.Add($"== Popup: {popup.GetType().Name} ==");
                        lines.AddRange(Visible(popup).SelectMany(LinesOf));
                    }
                    else if (Application.Current?.MainPage is Page main)
                    {
                        RenderPage(main, lines);
                    }
                    else
                    {
                        lines.Add("(no page)");
                    }
                    lock (alerts)
                        lines.AddRange(alerts.Select(a => $"!! Alert: {a.Title}: {a.Message}  " + string.Join(" ", a.Buttons.Select(b => $"[{b}]"))));
                    if (fileRequest is FileRequest request)
                        lines.Add($"!! File picker: {request.Title}  (pick <path> | pick)");
                    return string.Join("\n", lines);
                }
                catch (InvalidOperationException) when (attempt < 3)
                {
                    // a collection changed under the walk (work of another thread): look again
                }
            }
        }

        static void RenderPage(Page page, List<string> lines)
        {
            switch (page)
            {
                case NavigationPage navigation:
                    if (navigation.ShownChild != null)
                        RenderPage(navigation.ShownChild, lines);
                    break;
                case MultiPage<Page> tabs:
                    lines.Add($"== {Title(page)} ==");
                    lines.Add("Tabs: " + string.Join(" | ", tabs.Children.Select(c => c == tabs.CurrentPage ? $"[{Title(c)}]" : Title(c))));
                    lines.AddRange(Visible(tabs.CurrentPage).SelectMany(LinesOf));
                    break;
                default:
                    lines.Add($"== {Title(page)} ==");
                    lines.AddRange(Visible(page).SelectMany(LinesOf));
                    break;
            }
        }

        static string Title(Page page) => string.IsNullOrEmpty(page?.Title) ? page?.GetType().Name : page.Title;

        static Page TopPopup()
        {
            lock (overlays)
                return overlays.LastOrDefault();
        }

        /// <summary>The visible elements of a subtree (IsVisible false or HeightRequest 0 hide a subtree; labels are leaves).</summary>
        static IEnumerable<Element> Visible(Element element)
        {
            if (element == null || element is VisualElement visual && (!visual.IsVisible || visual.HeightRequest == 0))
                yield break;
            yield return element;
            if (element is Label || element is ITextControl control && control.HidesChildren)
                yield break;
            foreach (Element child in element.LogicalChildren.ToList())
            {
                foreach (Element descendant in Visible(child))
                    yield return descendant;
            }
        }

        static IEnumerable<string> LinesOf(Element element)
        {
            string colours = BoundColours(element);
            var lines = new List<string>();
            switch (element)
            {
                case ITextControl control:
                    lines.AddRange(control.Render() ?? Enumerable.Empty<string>());
                    break;
                case Label label:
                    lines.AddRange((LabelText(label) ?? "").Split('\n').Select(l => l.Trim()).Where(l => !IsIcon(l)));
                    break;
                case Button button:
                    lines.Add($"[ {ButtonText(button)} ]" + (button.IsEnabled ? "" : " (disabled)"));
                    break;
                case Entry entry:
                    string text = entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text;
                    string name = entry.StyleId ?? Paths(entry).FirstOrDefault();
                    string title = name != null && entry.Placeholder != null ? $"{name} ({entry.Placeholder})" : name ?? entry.Placeholder ?? "entry";
                    lines.Add($"{title}: [{text}]");
                    break;
                case Switch toggle:
                    lines.Add($"{NameOf(toggle) ?? "switch"}: {(toggle.IsToggled ? "on" : "off")}");
                    break;
            }
            if (colours.Length > 0)
            {
                if (lines.Count == 0)
                    lines.Add(colours.Trim());
                else
                    lines[lines.Count - 1] += colours;
            }
            return lines;
        }

        /// <summary>Empty, or only glyphs of an icon font (private use characters), which a text screen can't show.</summary>
        static bool IsIcon(string text) => (text ?? "").All(c => char.IsWhiteSpace(c) || c >= '\uE000' && c <= '\uF8FF');

        static string ButtonText(Button button) => IsIcon(button.Text) ? button.StyleId ?? HandlerName(button) ?? "icon" : button.Text;

        /// <summary>The Clicked handler's method name without "_Clicked" ("SortDevicesByFrequency_Clicked": "SortDevicesByFrequency"); null for a lambda.</summary>
        static string HandlerName(Button button)
        {
            string name = button.ClickedHandlerName;
            if (name == null || name.StartsWith("<"))
                return null;
            return name.EndsWith("_Clicked") ? name.Substring(0, name.Length - "_Clicked".Length) : name;
        }

        static string LabelText(Label label) => label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;

        /// <summary>The bound colour properties, named by the first application resource key holding that colour, else hex.</summary>
        static string BoundColours(Element element)
        {
            var parts = new List<string>();
            foreach ((BindableProperty property, string _) in element.Bindings)
            {
                if (element.GetValue(property) is Color colour && !colour.IsDefault)
                {
                    string key = Application.Current?.ResourcesIfAny?.AllEntries.FirstOrDefault(e => e.Value is Color c && c == colour).Key;
                    parts.Add($" [{property.PropertyName}={key ?? colour.ToHex()}]");
                }
            }
            return string.Concat(parts);
        }

        static IEnumerable<string> Paths(Element element) => element.Bindings.Select(b => b.Path).Where(p => !string.IsNullOrEmpty(p) && p != ".");

        static string NameOf(Element element) => element.StyleId ?? Paths(element).FirstOrDefault();

        static IEnumerable<string> NamesOf(Element element)
        {
            if (element.StyleId != null)
                yield return element.StyleId;
            if (element is Entry entry && entry.Placeholder != null)
                yield return entry.Placeholder;
            foreach (string path in Paths(element))
                yield return path;
        }

        // ---- the commands ----

        static string Dispatch(string verb, string argument)
        {
            bool alertPending;
            lock (alerts)
                alertPending = alerts.Count > 0;
            if (alertPending && verb != "answer")
                return "An alert is waiting for an answer: answer <button>.";
            if (fileRequest != null && verb != "pick" && verb != "answer")
                return "A file picker is open: pick <path>, or pick to cancel.";
            switch (verb)
            {
                case "tap": return Tap(argument);
                case "type": return Type(argument);
                case "toggle": return Toggle(argument);
                case "select": return Select(argument);
                case "tab": return SelectTab(argument);
                case "answer": return Answer(argument);
                case "pick": return Pick(argument);
                case "pull": return Controls().Any(c => c.Pull()) ? null : "Nothing here can be pulled to refresh.";
                case "doubletap": return Controls().Any(c => c.DoubleTap(argument)) ? null : $"No row matches \"{argument}\".";
                case "back": return Back();
                default: return $"Unknown command \"{verb}\". Commands: show, tap, type, toggle, select, tab, answer, pick, pull, doubletap, back, wait, quit.";
            }
        }

        /// <summary>What commands act on: the top popup, else the current page (a tabbed page's current tab) and its tabs.</summary>
        static Element Scope(out MultiPage<Page> tabs)
        {
            tabs = null;
            Page page = TopPopup();
            if (page != null)
                return page;
            page = Application.Current?.MainPage;
            while (page is NavigationPage navigation)
                page = navigation.ShownChild;
            if (page is MultiPage<Page> multi)
            {
                tabs = multi;
                return multi.CurrentPage;
            }
            return page;
        }

        static List<Element> VisibleInScope() => Visible(Scope(out _)).ToList();

        static List<ITextControl> Controls() => VisibleInScope().OfType<ITextControl>().ToList();

        static string Tap(string text)
        {
            Element scope = Scope(out MultiPage<Page> tabs);
            var targets = new List<(string Text, string Name, Func<string> Act)>();
            foreach (Element element in Visible(scope))
            {
                if (element is Button button)
                {
                    targets.Add((ButtonText(button), button.StyleId, () =>
                    {
                        if (!button.IsEnabled)
                            return $"The button \"{button.Text}\" is disabled.";
                        button.SendClicked();
                        return null;
                    }));
                }
                else if (element is Label label && TapTarget(label, scope) is (View owner, TapGestureRecognizer tap))
                {
                    targets.Add((LabelText(label), label.StyleId, () =>
                    {
                        tap.SendTapped(owner);
                        return null;
                    }));
                }
            }
            foreach (Page tab in tabs?.Children ?? Enumerable.Empty<Page>())
            {
                targets.Add((Title(tab), null, () =>
                {
                    tabs.CurrentPage = tab;
                    return null;
                }));
            }
            var exact = targets.FirstOrDefault(t => Same(t.Text?.Trim(), text) || Same(t.Name, text));
            if (exact.Act != null)
                return exact.Act();
            if (Visible(scope).OfType<ITextControl>().ToList().Any(c => c.Tap(text)))
                return null;
            var contains = targets.FirstOrDefault(t => t.Text?.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
            return contains.Act != null ? contains.Act() : $"Nothing to tap matches \"{text}\".";
        }

        /// <summary>The nearest tap recognizer on the label or one of its ancestors (up to the scope).</summary>
        static (View, TapGestureRecognizer)? TapTarget(Label label, Element scope)
        {
            for (Element element = label; element != null; element = element.Parent)
            {
                if (element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is TapGestureRecognizer tap)
                    return (view, tap);
                if (element == scope)
                    break;
            }
            return null;
        }

        /// <summary>The control whose name (x:Name, placeholder, bound path) starts the argument, longest name first; the rest is the value.</summary>
        static (T Control, string Value)? Named<T>(string argument, Func<Element, bool> accepts) where T : class
        {
            var found = VisibleInScope().Where(accepts)
                .SelectMany(e => NamesOf(e).Select(n => (Element: e, Name: n)))
                .Where(x => Same(x.Name, argument) || argument.StartsWith(x.Name + " ", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.Name.Length).FirstOrDefault();
            if (found.Element == null)
                return null;
            return (found.Element as T, argument.Length > found.Name.Length ? argument.Substring(found.Name.Length + 1) : "");
        }

        static string Type(string argument)
        {
            var target = Named<Element>(argument, e => e is Entry || e is ITextControl);
            switch (target?.Control)
            {
                case null:
                    return $"No entry is named like \"{argument}\".";
                case Entry entry:
                    if (!entry.IsEnabled || entry.IsReadOnly)
                        return $"The entry \"{NameOf(entry) ?? entry.Placeholder}\" is read-only.";
                    entry.Text = target.Value.Value;
                    return null;
                case ITextControl control:
                    return control.Type(target.Value.Value) ? null : $"\"{NameOf(target.Value.Control)}\" did not take \"{target.Value.Value}\".";
            }
            return null;
        }

        static string Toggle(string name)
        {
            var target = Named<Element>(name, e => e is Switch || e is ITextControl);
            switch (target?.Control)
            {
                case Switch toggle when toggle.IsEnabled:
                    toggle.IsToggled = !toggle.IsToggled;
                    return null;
                case ITextControl control when control.Toggle():
                    return null;
            }
            return $"No switch is named \"{name}\".";
        }

        static string Select(string argument)
        {
            var target = Named<ITextControl>(argument, e => e is ITextControl);
            if (target == null)
                return $"No list or box is named like \"{argument}\".";
            return target.Value.Control.Select(target.Value.Value) ? null : $"No item matches \"{target.Value.Value}\".";
        }

        static string SelectTab(string title)
        {
            Scope(out MultiPage<Page> tabs);
            if (tabs == null || TopPopup() != null)
                return "No tabs are shown.";
            Page tab = tabs.Children.FirstOrDefault(c => Same(Title(c), title))
                ?? tabs.Children.FirstOrDefault(c => Title(c).IndexOf(title, StringComparison.OrdinalIgnoreCase) >= 0);
            if (tab == null)
                return $"No tab is titled \"{title}\".";
            tabs.CurrentPage = tab;
            return null;
        }

        static string Answer(string button)
        {
            Alert alert;
            lock (alerts)
                alert = alerts.FirstOrDefault();
            if (alert == null)
                return "No alert is shown.";
            string chosen = alert.Buttons.FirstOrDefault(b => Same(b, button))
                ?? alert.Buttons.FirstOrDefault(b => b.IndexOf(button, StringComparison.OrdinalIgnoreCase) >= 0);
            if (chosen == null)
                return $"The alert has no button \"{button}\".";
            lock (alerts)
                alerts.Remove(alert);
            alert.Answer.TrySetResult(chosen == alert.Accept);
            return null;
        }

        static string Pick(string path)
        {
            FileRequest request = Interlocked.Exchange(ref fileRequest, null);
            if (request == null)
                return "No file picker is open.";
            request.Path.TrySetResult(path.Length == 0 ? null : Path.GetFullPath(path));
            return null;
        }

        static string Back()
        {
            Page popup = TopPopup();
            if (popup != null)
            {
                popup.SendBackButtonPressed();
                return null;
            }
            return Application.Current?.MainPage?.SendBackButtonPressed() == true ? null : "Nothing to go back to.";
        }

        static bool Same(string a, string b) => a != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        sealed class Alert
        {
            public Alert(string title, string message, string accept, string cancel)
            {
                Title = title;
                Message = message;
                Accept = accept;
                Buttons = new[] { accept, cancel }.Where(b => b != null).ToList();
            }

            public string Title { get; }
            public string Message { get; }
            public string Accept { get; }
            public List<string> Buttons { get; }
            public TaskCompletionSource<bool> Answer { get; } = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        sealed class FileRequest
        {
            public FileRequest(string title)
            {
                Title = title;
            }

            public string Title { get; }
            public TaskCompletionSource<string> Path { get; } = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>The one main-thread loop; its SynchronizationContext brings awaits started on it back to it.</summary>
        sealed class MainLoop : SynchronizationContext
        {
            readonly BlockingCollection<(SendOrPostCallback Callback, object State)> queue = new BlockingCollection<(SendOrPostCallback, object)>();
            readonly Action<Exception> onError;
            readonly Stopwatch clock = Stopwatch.StartNew();
            long lastActivity;
            int busy;

            public MainLoop(Action<Exception> onError)
            {
                this.onError = onError;
                Thread = new Thread(Run) { IsBackground = true, Name = "Main thread" };
                Thread.Start();
            }

            public Thread Thread { get; }

            public TimeSpan QuietFor => queue.Count > 0 || Volatile.Read(ref busy) != 0
                ? TimeSpan.Zero
                : TimeSpan.FromMilliseconds(clock.ElapsedMilliseconds - Interlocked.Read(ref lastActivity));

            public override void Post(SendOrPostCallback d, object state)
            {
                Interlocked.Exchange(ref lastActivity, clock.ElapsedMilliseconds);
                try
                {
                    queue.Add((d, state));
                }
                catch (InvalidOperationException)
                {
                    // the loop has stopped: the work is dropped
                }
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == Thread)
                {
                    d(state);
                    return;
                }
                var done = new ManualResetEventSlim();
                Post(s =>
                {
                    try
                    {
                        d(s);
                    }
                    finally
                    {
                        done.Set();
                    }
                }, state);
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;

            public void Stop() => queue.CompleteAdding();

            void Run()
            {
                SetSynchronizationContext(this);
                foreach ((SendOrPostCallback callback, object state) in queue.GetConsumingEnumerable())
                {
                    Volatile.Write(ref busy, 1);
                    try
                    {
                        callback(state);
                    }
                    catch (Exception e)
                    {
                        onError(e);
                    }
                    finally
                    {
                        Interlocked.Exchange(ref lastActivity, clock.ElapsedMilliseconds);
                        Volatile.Write(ref busy, 0);
                    }
                }
            }
        }
    }
}
