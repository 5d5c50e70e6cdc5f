// Stand-in for the phone's renderer, as text: the current page's visible elements in visual-tree order
// (no layout), the items of CollectionViews through their templates, the open flyout and a pending dialog.
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace MauiHost;

public sealed partial class AppHost
{
    static readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> ItemViews = new();

    /// <summary>The elements the user can see: the page, then the open flyout.</summary>
    IEnumerable<Element> Visible(Element element)
    {
        if (element is VisualElement { IsVisible: false }) yield break;
        yield return element;
        var children = element is ItemsView items ? ItemsOf(items).Cast<Element>()
            : ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>();
        foreach (var child in children.ToList())
            foreach (var e in Visible(child)) yield return e;
    }

    IEnumerable<Element> Screen()
    {
        var page = CurrentPage();
        if (page == null) yield break;
        foreach (var e in Visible(page)) yield return e;
        if (_window.Page is Shell { FlyoutIsPresented: true } shell && ((IShellController)shell).FlyoutContent is { } menu)
            foreach (var e in Visible(menu)) yield return e;
    }

    /// <summary>The item views of a CollectionView (or other ItemsView), made from its item template.</summary>
    static IEnumerable<View> ItemsOf(ItemsView view)
    {
        // Every item gets a view, kept per item object until that item leaves the source, unlike a
        // platform CollectionView, which makes views only for the items in view and recycles them.
        var cache = ItemViews.GetOrCreateValue(view);
        var items = (view.ItemsSource as IEnumerable)?.Cast<object>().ToList() ?? [];
        if (view is GroupableItemsView { IsGrouped: true })
            items = items.SelectMany(g => new[] { g }.Concat((g as IEnumerable)?.Cast<object>() ?? [])).ToList();
        foreach (var stale in cache.Keys.Except(items).ToList())
        {
            view.RemoveLogicalChild(cache[stale]);
            cache.Remove(stale);
        }
        if (view is StructuredItemsView { Header: View header }) yield return header;
        if (items.Count == 0 && view.EmptyView is string empty) yield return new Label { Text = empty };
        if (items.Count == 0 && view.EmptyView is View emptyView) yield return emptyView;
        foreach (var item in items)
        {
            if (!cache.TryGetValue(item, out var itemView))
            {
                var template = view is GroupableItemsView { IsGrouped: true } g && item is IEnumerable && g.GroupHeaderTemplate != null
                    ? g.GroupHeaderTemplate : view.ItemTemplate;
                itemView = (template is DataTemplateSelector selector ? selector.SelectTemplate(item, view) : template)?.CreateContent() as View ?? new Label { Text = item.ToString() };
                itemView.BindingContext = item;
                view.AddLogicalChild(itemView);
                cache[item] = itemView;
            }
            yield return itemView;
        }
        if (view is StructuredItemsView { Footer: View footer }) yield return footer;
    }

    /// <summary>The x:Name fields of the page and of the app's own controls on it.</summary>
    Dictionary<Element, string> Names(IEnumerable<Element> elements)
    {
        var names = new Dictionary<Element, string>();
        foreach (var owner in elements.Where(e => e.GetType().Assembly == typeof(ZENVIRIX.MAUIMobile.App).Assembly))
            for (var type = owner.GetType(); type != null && type.Assembly == owner.GetType().Assembly; type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (field.GetValue(owner) is Element named) names.TryAdd(named, field.Name);
        return names;
    }

    /// <summary>
    /// Characters in the Unicode Private Use Area (U+E000 to U+F8FF) are dropped from the text,
    /// where a device would draw them in the control's font.
    /// </summary>
    static string Clean(string? text) =>
        new string((text ?? "").Where(c => c < '\uE000' || c > '\uF8FF').ToArray()).Trim();

    static string LabelText(Label label) =>
        Clean(label.FormattedText is { } f ? string.Concat(f.Spans.Select(s => s.Text)) : label.Text);

    static string ImageText(ImageSource? source) => source switch
    {
        FileImageSource f => f.File,
        UriImageSource u => u.Uri?.ToString() ?? "",
        FontImageSource => "",
        null => "",
        _ => "(picture)",
    };

    /// <summary>One line per visible element that shows something; null for the rest.</summary>
    static string? Line(Element e, Dictionary<Element, string> names)
    {
        string Name() => names.TryGetValue(e, out var n) ? n + ": " : "";
        string Off(VisualElement v) => v.IsEnabled ? "" : " (disabled)";
        switch (e)
        {
            case Label l: return LabelText(l) is { Length: > 0 } t ? t : null;
            case Entry en: return $"[entry {Name()}{(en.IsPassword && !string.IsNullOrEmpty(en.Text) ? new string('*', en.Text.Length) : en.Text)}]{(string.IsNullOrEmpty(en.Text) && en.Placeholder != null ? $" ({en.Placeholder})" : "")}{Off(en)}";
            case Editor ed: return $"[editor {Name()}{ed.Text}]{Off(ed)}";
            case SearchBar sb: return $"[search {Name()}{sb.Text}]";
            case Button b: return Clean(b.Text) is { Length: > 0 } bt ? $"[button {bt}]{Off(b)}" : null;
            case ImageButton ib: return $"[button {Name()}{ImageText(ib.Source)}]{Off(ib)}";
            case Picker p:
                return $"[picker {Name()}{(p.Title != null ? p.Title + ": " : "")}{string.Join(" | ", p.Items.Select((item, i) => i == p.SelectedIndex ? $"*{item}*" : item))}]{Off(p)}";
            case CheckBox c: return $"[{(c.IsChecked ? "x" : " ")}] {Name()}".TrimEnd(' ', ':') + Off(c);
            case Switch s: return $"[{(s.IsToggled ? "on" : "off")}] {Name()}".TrimEnd(' ', ':') + Off(s);
            case RadioButton r: return $"({(r.IsChecked ? "o" : " ")}) {r.Content}";
            case Image i: return ImageText(i.Source) is { Length: > 0 } src ? $"[image {src}]" : null;
            case ProgressBar pb: return $"[progress {pb.Progress:P0}]";
            case ActivityIndicator { IsRunning: true }: return "[busy]";
            case Slider sl: return $"[slider {Name()}{sl.Value}]";
            case Stepper st: return $"[stepper {Name()}{st.Value}]";
            case DatePicker dp: return $"[date {Name()}{dp.Date:yyyy-MM-dd}]";
            case TimePicker tp: return $"[time {Name()}{tp.Time}]";
            case RefreshView { IsRefreshing: true }: return "[refreshing]";
            // A graphics view or camera view shows as its field name only, and only when it has
            // one; its drawn content never appears, unlike the platform renderer, which draws it.
            case IGraphicsView or Camera.MAUI.CameraView when names.ContainsKey(e): return $"[{Name().TrimEnd(' ', ':')}]";
            default: return null;
        }
    }

    /// <summary>The screen as text (title, toolbar, elements, menu, dialog, platform messages).</summary>
    public Task<string> ScreenAsync() => Platform.Ui.InvokeAsync(Render);

    string Render()
    {
        var text = new StringBuilder();
        var page = CurrentPage();
        text.AppendLine($"== {page?.Title ?? page?.GetType().Name} ({page?.GetType().Name}) =={(_window.Page is Shell shell ? "  " + shell.CurrentState?.Location : "")}");
        if (page?.ToolbarItems.Count > 0)
            text.AppendLine("toolbar: " + string.Join(" ", page.ToolbarItems.Select(t => $"[{t.Text}]")));
        var elements = Screen().ToList();
        var names = Names(elements);
        bool menu = false;
        foreach (var e in elements)
        {
            if (!menu && _window.Page is Shell s && e == ((IShellController)s).FlyoutContent)
            {
                menu = true;
                text.AppendLine("-- menu --");
            }
            if (Line(e, names) is { } line) text.AppendLine(line);
        }
        if (_dialog != null)
            text.AppendLine($"-- dialog: {_dialog.Text} --").AppendLine("answers: " + string.Join(" ", _dialog.Answers.Select(a => $"[{a}]")));
        lock (_said)
        {
            foreach (var said in _said) text.AppendLine(said);
            _said.Clear();
        }
        return text.ToString();
    }
}
