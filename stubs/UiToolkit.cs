// Stand-in for the game's UI toolkit (Mafi.Unity.UiToolkit, Mafi.Unity.Ui.Library), which can't be had here:
// components form a tree under UiRoot, Render gives the text a player would see on screen, and buttons can be
// clicked by the host. Nothing is laid out, so styles are accepted and dropped.
using Mafi.Core.Prototypes;
using Mafi.Localization;
using Mafi.Unity.Camera;
using Mafi.Unity.UiToolkit;

namespace Mafi.Unity.UiToolkit
{
    public readonly record struct Px(float Value);

    public static class PxExtensions
    {
        public static Px px(this int value) => new Px(value);
    }

    public abstract class UiComponent
    {
        private readonly List<UiComponent> m_children = new List<UiComponent>();

        public bool IsVisible { get; private set; } = true;

        public void SetVisible(bool visible) => IsVisible = visible;

        public void Add(UiComponent child) => m_children.Add(child);

        // The visible text of this component and its children; empty while hidden.
        public string Render() => IsVisible ? render() : "";

        public IEnumerable<T> Descendants<T>() where T : UiComponent =>
            m_children.Where(c => c.IsVisible).SelectMany(c => c.Descendants<T>().Prepend(c)).OfType<T>();

        protected virtual string render() => renderChildren("\n");

        protected string renderChildren(string separator) =>
            string.Join(separator, m_children.Select(c => c.Render()).Where(text => text.Length > 0));
    }

    public static class UiComponentStyles
    {
        public static T Size<T>(this T component, Px size) where T : UiComponent => component;

        public static T Width<T>(this T component, Px width) where T : UiComponent => component;

        public static T NoShrink<T>(this T component) where T : UiComponent => component;

        public static T AlignItemsCenter<T>(this T component) where T : UiComponent => component;

        public static T AbsolutePosition<T>(this T component, Px? top, Px? right, Px? bottom, Px? left) where T : UiComponent =>
            component;
    }

    public sealed class UiRoot : UiComponent
    {
        public void AddComponent(UiComponent component) => Add(component);
    }
}

namespace Mafi.Unity.UiToolkit.Component
{
    public enum Button { General }

    public sealed class Label : UiComponent
    {
        private LocStrFormatted m_text;

        public Label(LocStrFormatted text)
        {
            m_text = text;
        }

        public void Value(LocStrFormatted text) => m_text = text;

        protected override string render() => m_text.ToString();
    }

    // Shows a proto's icon, else its own sprite; nothing once set to none with hideWhenNone.
    public sealed class Icon : UiComponent
    {
        private readonly string m_sprite;
        private Option<IProtoWithIcon> m_proto;
        private bool m_hideWhenNone;

        public Icon(string sprite = null)
        {
            m_sprite = sprite;
        }

        public void Value(Option<IProtoWithIcon> proto, bool hideWhenNone)
        {
            m_proto = proto;
            m_hideWhenNone = hideWhenNone;
        }

        protected override string render() =>
            m_proto.HasValue ? "[" + m_proto.Value.Id + "]"
            : m_sprite != null && !m_hideWhenNone ? "[" + Path.GetFileNameWithoutExtension(m_sprite) + "]"
            : "";
    }

    public sealed class ButtonIcon : UiComponent
    {
        private readonly Action m_onClick;

        public ButtonIcon(Button style, string iconPath, Action onClick)
        {
            Icon = new Icon(iconPath);
            Add(Icon);
            m_onClick = onClick;
        }

        public Icon Icon { get; }

        public ButtonIcon IconSize(Px size)
        {
            Icon.Size(size);
            return this;
        }

        // The player's click.
        public void Click() => m_onClick();

        protected override string render() => "(" + renderChildren("") + ")";
    }
}

namespace Mafi.Unity.UiToolkit.Library
{
    public sealed class Row : UiComponent
    {
        public Row(Px gap) { }

        protected override string render() => renderChildren("  ");
    }

    public sealed class Column : UiComponent { }

    public sealed class PanelRow : UiComponent
    {
        public void BodyAdd(UiComponent component) => Add(component);
    }
}

namespace Mafi.Unity.Ui.Library
{
    // A card that follows the mouse; it adds itself to the root.
    public sealed class CursorFollowPanel : UiComponent
    {
        public CursorFollowPanel(CameraController camera, UiRoot root)
        {
            root.AddComponent(this);
        }

        public void BodyAdd(UiComponent component) => Add(component);

        public void Show() => SetVisible(true);

        public void Hide() => SetVisible(false);

        protected override string render() => "card at cursor: " + base.render();
    }
}
