// Stand-in for the Android device's screen: text. After each change it prints what is shown,
// the page (its title, toolbar items and controls, numbered) or the dialog over it (alert,
// action sheet, prompt, menu), and it reads the user's commands, one a line:
//   tap N, type N text, pick N item, toggle N, hold N (long press), menu, back, answer N [text],
//   quit.
// The pages shown get their renderers (RendererFactory) and their Appearing and Disappearing as
// on a device; a command does on the control what a finger would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;
using AView = Android.Views.View;

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// A dialog on the screen: its kind and title, a message, a text field for a prompt, and
    /// numbered choices. Choosing one closes the dialog and runs it with the field's text; Back
    /// runs Cancel and closes it, unless it has none (a dialog that can't be cancelled).
    /// </summary>
    internal sealed class Dialog
    {
        public Dialog(string kind, string title, string message, IEnumerable<(string, Action<string>)> choices, Action cancel, string field = null)
        {
            Heading = string.IsNullOrEmpty(title) ? kind : kind + ": " + title;
            Message = message;
            Choices = choices.ToList();
            Cancel = cancel;
            Field = field;
        }

        public string Heading { get; }

        public string Message { get; }

        public string Field { get; }

        public List<(string Text, Action<string> Choose)> Choices { get; }

        public Action Cancel { get; }

        public void Show()
        {
            TextScreen.Show(this);
        }

        public void Close()
        {
            TextScreen.Close(this);
        }
    }

    /// <summary>
    /// The screen of the device: what the app shows on it, and the user's commands.
    /// </summary>
    internal static class TextScreen
    {
        static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(150);
        static readonly TimeSpan Longest = TimeSpan.FromSeconds(10);
        static readonly object output = new object();
        static readonly List<Dialog> dialogs = new List<Dialog>();
        static readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> itemViews = new ConditionalWeakTable<ItemsView, Dictionary<object, View>>();
        static List<Page> onScreen = new List<Page>();
        static List<Target> targets = new List<Target>();
        static string printed;
        static bool closed, watching;

        /// <summary>
        /// The activity whose window the screen shows.
        /// </summary>
        public static Context Context { get; set; }

        sealed class Target
        {
            public Action Tap, Hold, Toggle;
            public Action<string> Type;
            public Func<string, bool> Pick;
            public bool Enabled = true;
        }

        public static void Show(Dialog dialog)
        {
            lock (dialogs)
                dialogs.Add(dialog);
        }

        public static void Close(Dialog dialog)
        {
            lock (dialogs)
                dialogs.Remove(dialog);
        }

        static Dialog TopDialog
        {
            get
            {
                lock (dialogs)
                    return dialogs.LastOrDefault();
            }
        }

        /// <summary>
        /// Shows the alerts, action sheets and prompts of the pages as Android's dialogs: the
        /// buttons negative (cancel), then positive (accept); Back cancels.
        /// </summary>
        public static void Subscribe(object activity)
        {
            MessagingCenter.Subscribe<Page, AlertArguments>(activity, Page.AlertSignalName, (page, arguments) =>
            {
                var choices = new List<(string, Action<string>)>();
                if (arguments.Cancel != null)
                    choices.Add((arguments.Cancel, _ => arguments.SetResult(false)));
                if (arguments.Accept != null)
                    choices.Add((arguments.Accept, _ => arguments.SetResult(true)));
                new Dialog("Alert", arguments.Title, arguments.Message, choices, () => arguments.SetResult(false)).Show();
            });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(activity, Page.ActionSheetSignalName, (page, arguments) =>
            {
                IEnumerable<string> buttons = (arguments.Buttons ?? Enumerable.Empty<string>()).Concat(new[] { arguments.Destruction, arguments.Cancel }).Where(button => button != null);
                new Dialog("Action sheet", arguments.Title, null, buttons.Select(button => (button, (Action<string>)(_ => arguments.SetResult(button)))), () => arguments.SetResult(null)).Show();
            });
            MessagingCenter.Subscribe<Page, PromptArguments>(activity, Page.PromptSignalName, (page, arguments) =>
            {
                var choices = new List<(string, Action<string>)>
                {
                    (arguments.Cancel, _ => arguments.SetResult(null)),
                    (arguments.Accept, text => arguments.SetResult(text ?? arguments.InitialValue ?? "")),
                };
                new Dialog("Prompt", arguments.Title, arguments.Message, choices, () => arguments.SetResult(null), $"{(string.IsNullOrEmpty(arguments.Placeholder) ? "" : arguments.Placeholder + ": ")}{arguments.InitialValue}".TrimEnd()).Show();
            });
        }

        public static void Unsubscribe(object activity)
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(activity, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(activity, Page.ActionSheetSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(activity, Page.PromptSignalName);
        }

        /// <summary>
        /// Shows the screen and reads commands until quit, the end of the input, or Back on the
        /// first page (which closes the app); a command that the user did not type at the
        /// screen is printed. A change the app makes on its own (after a sync, a timer) is shown
        /// when the main thread has settled.
        /// </summary>
        public static void Run(TextReader input)
        {
            MainThread.WaitIdle(Quiet, Longest, () => TopDialog != null);
            lock (output)
                Print(true);
            if (!watching)
                new Thread(Watch) { IsBackground = true, Name = "screen" }.Start();
            watching = true;
            string line;
            while (!closed && (line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                if (line == "quit")
                    break;
                lock (output)
                {
                    if (input != Console.In || Console.IsInputRedirected)
                        Console.WriteLine("> " + line);
                    MainThread.Post(() => Execute(line));
                    MainThread.WaitIdle(Quiet, Longest, () => TopDialog != null);
                    if (!closed)
                        Print(true);
                }
            }
        }

        /// <summary>
        /// Shows what the app changes on its own, once the main thread has settled.
        /// </summary>
        static void Watch()
        {
            while (true)
            {
                MainThread.WaitChanged();
                MainThread.WaitIdle(Quiet, Longest, () => TopDialog != null);
                lock (output)
                {
                    if (!closed)
                        Print(false);
                }
            }
        }

        static void Print(bool always)
        {
            string text = MainThread.Invoke(Render);
            if (always || text != printed)
                Console.Write(text);
            printed = text;
        }

        static void Execute(string line)
        {
            Match command = Regex.Match(line, @"^(\w+)(?:\s+(\d+))?(?:\s+(.*))?$");
            string verb = command.Groups[1].Value;
            int number = command.Groups[2].Success ? int.Parse(command.Groups[2].Value) : 0;
            string text = command.Groups[3].Success ? command.Groups[3].Value : null;
            Dialog dialog = TopDialog;
            if (verb == "back")
            {
                Back(dialog);
                return;
            }
            if (verb == "answer")
            {
                if (dialog == null || number < 1 || number > dialog.Choices.Count)
                    Console.WriteLine(dialog == null ? "No dialog to answer" : "No choice " + number);
                else
                {
                    dialog.Close();
                    dialog.Choices[number - 1].Choose(text);
                }
                return;
            }
            if (dialog != null)
            {
                Console.WriteLine("A dialog is open: answer it or go back");
                return;
            }
            if (verb == "menu")
            {
                FlyoutPage flyout = Chain().OfType<FlyoutPage>().FirstOrDefault();
                if (flyout == null)
                    Console.WriteLine("This page has no menu");
                else
                    flyout.IsPresented = true;
                return;
            }
            Target target = number >= 1 && number <= targets.Count ? targets[number - 1] : null;
            Action action = null;
            switch (verb)
            {
                case "tap":
                    action = target?.Tap;
                    break;
                case "hold":
                    action = target?.Hold;
                    break;
                case "toggle":
                    action = target?.Toggle;
                    break;
                case "type":
                    if (target?.Type != null)
                        action = () => target.Type(text ?? "");
                    break;
                case "pick":
                    if (target?.Pick != null)
                        action = () =>
                        {
                            if (!target.Pick(text ?? ""))
                                Console.WriteLine($"{number} has no item {text}");
                        };
                    break;
                default:
                    Console.WriteLine("Commands: tap N, type N text, pick N item, toggle N, hold N, menu, back, answer N [text], quit");
                    return;
            }
            if (target == null)
                Console.WriteLine("No item " + number);
            else if (action == null)
                Console.WriteLine($"Can't {verb} {number}");
            else if (!target.Enabled)
                Console.WriteLine($"{number} is disabled");
            else
                action();
        }

        /// <summary>
        /// The device's Back: it cancels the dialog shown, else the modal page shown handles it
        /// or closes, else the open flyout (Android's drawer) closes, else the main page
        /// handles it (a navigation page goes back), else the app closes.
        /// </summary>
        static void Back(Dialog dialog)
        {
            if (dialog != null)
            {
                if (dialog.Cancel != null)
                {
                    dialog.Close();
                    dialog.Cancel();
                }
                return;
            }
            Application application = Application.Current;
            Page modal = application?.NavigationProxy.ModalStack.LastOrDefault();
            if (modal != null)
            {
                if (!modal.SendBackButtonPressed())
                    application.NavigationProxy.PopModalAsync();
                return;
            }
            if (application?.MainPage is FlyoutPage flyout && flyout.IsPresented)
            {
                flyout.IsPresented = false;
                return;
            }
            if (application?.MainPage?.SendBackButtonPressed() != true)
            {
                Console.WriteLine("App closed");
                closed = true;
            }
        }

        /// <summary>
        /// The pages shown, from the root (the top modal page, or the main page) to the page in
        /// front: a flyout page shows its flyout while it is presented and else its detail, a
        /// navigation or tabbed page its current page.
        /// </summary>
        static List<Page> Chain()
        {
            var chain = new List<Page>();
            Application application = Application.Current;
            for (Page page = application?.NavigationProxy.ModalStack.LastOrDefault() ?? application?.MainPage; page != null;)
            {
                chain.Add(page);
                page = page is FlyoutPage flyout ? (flyout.IsPresented ? flyout.Flyout : flyout.Detail) : page is IPageContainer<Page> container ? container.CurrentPage : null;
            }
            return chain;
        }

        /// <summary>
        /// The pages on the screen: those of the chain, and a flyout page's flyout and detail
        /// both (the drawer is there when closed).
        /// </summary>
        static void OnScreen(Page page, List<Page> pages)
        {
            if (page == null)
                return;
            pages.Add(page);
            if (page is FlyoutPage flyout)
            {
                OnScreen(flyout.Flyout, pages);
                OnScreen(flyout.Detail, pages);
            }
            else if (page is IPageContainer<Page> container)
                OnScreen(container.CurrentPage, pages);
        }

        /// <summary>
        /// Pages that left the screen disappear (the one in front first), those that came
        /// appear (from the root).
        /// </summary>
        static void UpdateAppearing(Page root)
        {
            var pages = new List<Page>();
            OnScreen(root, pages);
            foreach (Page page in Enumerable.Reverse(onScreen).Where(page => !pages.Contains(page)).ToList())
                ((IPageController)page).SendDisappearing();
            List<Page> before = onScreen;
            onScreen = pages;
            foreach (Page page in pages.Where(page => !before.Contains(page)))
                ((IPageController)page).SendAppearing();
        }

        static string Render()
        {
            Application application = Application.Current;
            UpdateAppearing(application?.NavigationProxy.ModalStack.LastOrDefault() ?? application?.MainPage);
            List<Page> chain = Chain();
            var lines = new List<string>();
            var items = new List<Target>();
            if (chain.Count == 0)
                lines.Add("=== (no page) ===");
            else
            {
                foreach (Page page in chain)
                    RendererFactory.Render(page, Context);
                Page front = chain.Last();
                lines.Add($"=== {front.GetType().Name}{(string.IsNullOrEmpty(front.Title) ? "" : ": " + front.Title)} ===");
                bool drawer = chain.Count > 1 && chain[chain.Count - 2] is FlyoutPage flyout && flyout.Flyout == front;
                // Secondary toolbar items are listed here after the primary ones and can be tapped
                // at once by their number. On Android they sit in the action bar's overflow menu,
                // which must be opened first.
                foreach (ToolbarItem item in drawer ? Enumerable.Empty<ToolbarItem>() : chain.SelectMany(page => page.ToolbarItems).OrderBy(item => item.Order == ToolbarItemOrder.Secondary).ThenBy(item => item.Priority))
                    Add(lines, items, "toolbar", string.IsNullOrEmpty(item.Text) ? Name(item.IconImageSource) : OneLine(item.Text), new Target { Tap = ((IMenuItemController)item).Activate, Enabled = item.IsEnabled });
                Walk(front, lines, items);
            }
            targets = items;
            Dialog dialog = TopDialog;
            if (dialog == null)
                return string.Join("\n", lines) + "\n";
            var shown = new List<string> { $"=== {dialog.Heading} ===" };
            if (!string.IsNullOrEmpty(dialog.Message))
                shown.Add(dialog.Message);
            if (dialog.Field != null)
                shown.Add("[field] " + dialog.Field);
            shown.AddRange(dialog.Choices.Select((choice, index) => $"{index + 1,2}. {choice.Text}"));
            return string.Join("\n", shown) + "\n";
        }

        static void Add(List<string> lines, List<Target> items, string kind, string text, Target target)
        {
            items.Add(target);
            lines.Add($"{items.Count,2}. [{kind}] {text}{(target.Enabled ? "" : " (disabled)")}".TrimEnd());
        }

        static string Name(ImageSource source)
        {
            return source is FileImageSource file ? file.File : source?.ToString() ?? "";
        }

        static string OneLine(string text)
        {
            return (text ?? "").Replace("\r\n", " ").Replace('\n', ' ');
        }

        /// <summary>
        /// What a label shows: its text, or the text of its spans.
        /// </summary>
        static string Text(Label label)
        {
            return OneLine(label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(span => span.Text)) : label.Text);
        }

        /// <summary>
        /// A field's or picker's name: its placeholder, or the hint of its native control.
        /// </summary>
        static string Named(VisualElement element, string placeholder, string value)
        {
            if (string.IsNullOrEmpty(placeholder))
                placeholder = (Control(element) as global::Android.Widget.TextView)?.Hint;
            return string.IsNullOrEmpty(placeholder) ? value : $"{placeholder}: {value}";
        }

        static AView Control(VisualElement element)
        {
            return (RendererFactory.Get(element) as IControlView)?.ControlView;
        }

        /// <summary>
        /// A tap on the element is taken by the first tap gesture of it or of the views it is in.
        /// </summary>
        static Action Tap(Element element)
        {
            for (Element parent = element; parent is View view; parent = parent.Parent)
            {
                TapGestureRecognizer tap = view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                if (tap != null)
                    return () => tap.SendTapped(view);
            }
            return null;
        }

        /// <summary>
        /// A long press on the element's native control.
        /// </summary>
        static Action Hold(VisualElement element)
        {
            AView control = Control(element);
            return control == null ? null : () => control.PerformLongClick();
        }

        static void SetFromUser(Element element, BindableProperty property, object value)
        {
            ((IElementController)element).SetValueFromRenderer(property, value);
        }

        /// <summary>
        /// Typing, or picking in a picker's dialog: the control takes the focus, gets the value
        /// and loses the focus.
        /// </summary>
        static void Type(VisualElement field, BindableProperty property, object text)
        {
            ((IVisualElementController)field).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
            // The value is set in one step: typed text replaces what the field held, raising one
            // TextChanged and no Completed. On a device the keyboard adds a character at a time
            // and raises Completed from its action key.
            SetFromUser(field, property, text);
            ((IVisualElementController)field).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
        }

        static void Walk(Element element, List<string> lines, List<Target> items)
        {
            var visual = element as VisualElement;
            if (visual != null)
            {
                if (!visual.IsVisible)
                    return;
                RendererFactory.Render(visual, Context);
            }
            bool enabled = visual?.IsEnabled ?? true;
            switch (element)
            {
                case Label label:
                    if (!string.IsNullOrEmpty(Text(label)))
                        Add(lines, items, "label", Text(label), new Target { Tap = Tap(label), Hold = Hold(label), Enabled = enabled });
                    return;
                case Button button:
                    Add(lines, items, "button", string.IsNullOrEmpty(button.Text) ? Name(button.ImageSource) : OneLine(button.Text), new Target { Tap = ((IButtonController)button).SendClicked, Hold = Hold(button), Enabled = enabled });
                    return;
                case ImageButton button:
                    Add(lines, items, "button", Name(button.Source), new Target { Tap = ((IButtonController)button).SendClicked, Hold = Hold(button), Enabled = enabled });
                    return;
                case Image image:
                    if (Tap(image) != null)
                        Add(lines, items, "image", Name(image.Source), new Target { Tap = Tap(image), Hold = Hold(image), Enabled = enabled });
                    return;
                case Entry entry:
                    Add(lines, items, "field", Named(entry, entry.Placeholder, entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : OneLine(entry.Text)), new Target { Type = text => Type(entry, Entry.TextProperty, text), Tap = Tap(entry), Hold = Hold(entry), Enabled = enabled && !entry.IsReadOnly });
                    return;
                case Editor editor:
                    Add(lines, items, "field", Named(editor, editor.Placeholder, OneLine(editor.Text)), new Target { Type = text => Type(editor, Editor.TextProperty, text), Tap = Tap(editor), Hold = Hold(editor), Enabled = enabled && !editor.IsReadOnly });
                    return;
                case Picker picker:
                    Add(lines, items, "picker", Named(picker, picker.Title, picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : ""), new Target
                    {
                        Pick = item =>
                        {
                            int index = picker.Items.IndexOf(item);
                            if (index < 0)
                                return false;
                            Type(picker, Picker.SelectedIndexProperty, index);
                            return true;
                        },
                        Hold = Hold(picker),
                        Enabled = enabled,
                    });
                    return;
                case DatePicker date:
                    Add(lines, items, "picker", Named(date, null, date.Date.ToString(date.Format)), new Target
                    {
                        Pick = item =>
                        {
                            if (!DateTime.TryParse(item, out DateTime value))
                                return false;
                            SetFromUser(date, DatePicker.DateProperty, value.Date);
                            return true;
                        },
                        Hold = Hold(date),
                        Enabled = enabled,
                    });
                    return;
                case TimePicker time:
                    Add(lines, items, "picker", Named(time, null, DateTime.Today.Add(time.Time).ToString(time.Format)), new Target
                    {
                        Pick = item =>
                        {
                            if (!DateTime.TryParse(item, out DateTime value))
                                return false;
                            SetFromUser(time, TimePicker.TimeProperty, value.TimeOfDay);
                            return true;
                        },
                        Hold = Hold(time),
                        Enabled = enabled,
                    });
                    return;
                case Switch toggle:
                    Add(lines, items, "switch", toggle.IsToggled ? "on" : "off", new Target { Toggle = () => SetFromUser(toggle, Switch.IsToggledProperty, !toggle.IsToggled), Enabled = enabled });
                    return;
                case CheckBox check:
                    Add(lines, items, "switch", check.IsChecked ? "on" : "off", new Target { Toggle = () => SetFromUser(check, CheckBox.IsCheckedProperty, !check.IsChecked), Enabled = enabled });
                    return;
                case ListView list:
                    WalkList(list, lines, items);
                    return;
                case TableView table:
                    foreach (TableSection section in table.Root)
                    {
                        if (!string.IsNullOrEmpty(section.Title))
                            Add(lines, items, "label", OneLine(section.Title), new Target());
                        foreach (Cell cell in section)
                            AddCell(cell, lines, items, () => ((ITableViewController)table).Model.RowSelected(cell));
                    }
                    return;
                case ItemsView collection:
                    WalkItems(collection, lines, items);
                    return;
                case ContentPage page:
                    if (page.Content != null)
                        Walk(page.Content, lines, items);
                    return;
                case Grid grid:
                    foreach (Element child in ((ILayoutController)grid).Children.OrderBy(child => Grid.GetRow(child)).ThenBy(child => Grid.GetColumn(child)))
                        Walk(child, lines, items);
                    return;
                case Layout layout:
                    foreach (Element child in ((ILayoutController)layout).Children.ToList())
                        Walk(child, lines, items);
                    return;
            }
        }

        /// <summary>
        /// A list's header, its rows (under their group headings) and its footer; a row is
        /// tapped as a finger taps it, and held for its context actions.
        /// </summary>
        static void WalkList(ListView list, List<string> lines, List<Target> items)
        {
            if (((IListViewController)list).HeaderElement is View header)
                Walk(header, lines, items);
            ITemplatedItemsList<Cell> rows = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            if (list.IsGroupingEnabled)
            {
                for (int group = 0; group < rows.Count; group++)
                {
                    ITemplatedItemsList<Cell> groupRows = rows.GetGroup(group);
                    if (groupRows.HeaderContent != null)
                        Add(lines, items, "group", CellText(groupRows.HeaderContent), new Target());
                    for (int row = 0; row < groupRows.Count; row++)
                    {
                        int groupIndex = group, rowIndex = row;
                        Cell cell = groupRows[row];
                        AddCell(cell, lines, items, () => list.NotifyRowTapped(groupIndex, rowIndex, cell));
                    }
                }
            }
            else
            {
                // Every row of the list is numbered, however long the list, whereas a device's
                // list view shows and binds only the rows that fit in view as it scrolls.
                for (int row = 0; row < rows.Count; row++)
                {
                    int rowIndex = row;
                    Cell cell = rows[row];
                    AddCell(cell, lines, items, () => list.NotifyRowTapped(rowIndex, cell));
                }
            }
            if (((IListViewController)list).FooterElement is View footer)
                Walk(footer, lines, items);
        }

        static void AddCell(Cell cell, List<string> lines, List<Target> items, Action tap)
        {
            if (cell is ViewCell viewCell && viewCell.View?.IsVisible == false)
                return;
            // Context actions appear here as a numbered "Menu" dialog whose Cancel does nothing,
            // so Back just closes it. On Android a long press shows them in a contextual action
            // bar across the top of the screen instead.
            Action hold = cell.HasContextActions ? () => new Dialog("Menu", null, null, cell.ContextActions.Select(item => (item.Text, (Action<string>)(_ => ((IMenuItemController)item).Activate()))), () => { }).Show() : (Action)null;
            switch (cell)
            {
                case SwitchCell toggle:
                    Add(lines, items, "switch", $"{OneLine(toggle.Text)}: {(toggle.On ? "on" : "off")}", new Target { Toggle = () => toggle.On = !toggle.On, Hold = hold, Enabled = cell.IsEnabled });
                    return;
                case EntryCell entry:
                    Add(lines, items, "field", $"{OneLine(entry.Label)}: {OneLine(entry.Text)}", new Target { Type = text => entry.Text = text, Hold = hold, Enabled = cell.IsEnabled });
                    return;
                default:
                    Add(lines, items, "row", CellText(cell), new Target { Tap = tap, Hold = hold, Enabled = cell.IsEnabled });
                    return;
            }
        }

        /// <summary>
        /// What a row shows: a text cell's text and detail, or the texts and values of the
        /// controls in a view cell, split by " | ".
        /// </summary>
        static string CellText(Cell cell)
        {
            switch (cell)
            {
                case TextCell text:
                    return string.Join(" | ", new[] { text.Text, text.Detail }.Where(part => !string.IsNullOrEmpty(part)).Select(OneLine));
                case ViewCell view when view.View != null:
                    return ViewText(view.View);
                default:
                    return "";
            }
        }

        static string ViewText(View view)
        {
            var lines = new List<string>();
            Walk(view, lines, new List<Target>());
            return string.Join(" | ", lines.Select(line => Regex.Replace(line, @"^\s*\d+\. \[\w+\] ?", "")).Select(line => line.EndsWith(" (disabled)") ? line.Substring(0, line.Length - 11) : line));
        }

        /// <summary>
        /// The items of a collection view, each shown through its template. A tap goes to a tap
        /// gesture of the item's view, else selects the item.
        /// </summary>
        static void WalkItems(ItemsView collection, List<string> lines, List<Target> items)
        {
            if (collection.ItemsSource == null)
                return;
            // Each item of the source gets a view that is kept for that item as long as the
            // collection lives. On Android a collection view's RecyclerView creates views only for
            // the items in view and reuses them for others as it scrolls.
            Dictionary<object, View> views = itemViews.GetOrCreateValue(collection);
            foreach (object item in collection.ItemsSource)
            {
                if (!views.TryGetValue(item, out View view))
                {
                    DataTemplate template = collection.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, collection) : collection.ItemTemplate;
                    view = template?.CreateContent() as View ?? new Label { Text = item?.ToString() };
                    view.BindingContext = item;
                    collection.AddLogicalChild(view);
                    views[item] = view;
                }
                Action tap = Tap(view);
                if (tap == null && collection is SelectableItemsView selectable && selectable.SelectionMode != SelectionMode.None)
                    tap = () => selectable.SelectedItem = item;
                Add(lines, items, "row", ViewText(view), new Target { Tap = tap });
            }
        }
    }
}
