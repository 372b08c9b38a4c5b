namespace FE3HAccess.Game;

internal static partial class MenuScreens
{
    /// Whether the item box window is up and showing, as BoxOver finds it.
    private static bool BoxUp(MenuContext ctx) =>
        ctx.Layout.Fields is { } f
        && ctx.Widgets.FirstOrDefault(o => o.Class == f.ItemBox) is { Address: not 0 } box
        && ItemBox.Shown(ctx, box);
}
