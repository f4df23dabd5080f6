// Stand-in for Add-in Express's ribbon, command-bar and backstage components, with the properties the
// add-in's designer code sets. There is no Office UI here: a host "clicks" a control with PerformClick,
// which does nothing (and returns false) while the control or one of its parents is disabled or hidden.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;

namespace AddinExpress.MSO;

public delegate void ADXRibbonOnAction_EventHandler(object sender, IRibbonControl control, bool pressed);
public delegate void ADXRibbonOnClick_EventHandler(object sender, IRibbonControl control);
public delegate void ADXClick_EventHandler(object sender);

[System.Flags]
public enum ADXRibbons { msrOutlookMailRead = 1, msrOutlookExplorer = 2 }
public enum ADXRibbonXControlSize { Regular, Large }
public enum ADXMsoBarPosition { msoBarTop = 1, msoBarMenuBar = 6 }
public enum ADXMsoButtonStyle { msoButtonIconAndCaption = 3 }
public enum ADXBackstageControlExpandStyle { cmdExpandIfPossible, cmdReserveLabelSpace }

/// <summary>The ribbon control a click comes from; Context is the explorer or inspector it was in.</summary>
public interface IRibbonControl
{
    string Id { get; }
    object Context { get; }
}

sealed class RibbonControl : IRibbonControl
{
    public RibbonControl(string id, object context) { Id = id; Context = context; }
    public string Id { get; }
    public object Context { get; }
}

public class ADXControlCollection : Collection<ADXControl>
{
    readonly ADXControl owner;
    internal ADXControlCollection(ADXControl owner) => this.owner = owner;
    protected override void InsertItem(int index, ADXControl item)
    {
        item.Parent = owner;
        base.InsertItem(index, item);
    }
}

public abstract class ADXControl : Component
{
    protected ADXControl(IContainer container) => container?.Add(this);

    public string Caption { get; set; }
    public string Id { get; set; }
    public bool Enabled { get; set; } = true;
    public bool Visible { get; set; } = true;
    public Color ImageTransparentColor { get; set; }
    public ADXControl Parent { get; internal set; }
    /// <summary>Enabled and visible, and so are all its parents.</summary>
    public bool IsAvailable => Enabled && Visible && (Parent?.IsAvailable ?? true);

    internal bool Fire(System.Action handler)
    {
        if (!IsAvailable) return false;
        if (ADXAddinModule.CurrentInstance is { } module) module.Run(handler);
        else handler();
        return true;
    }
}

public abstract class ADXRibbonControl : ADXControl
{
    protected ADXRibbonControl(IContainer container) : base(container) { }
    public ADXRibbons Ribbons { get; set; }
    public string InsertBeforeIdMso { get; set; }
    public object Glyph { get; set; }
}

public class ADXRibbonTab : ADXRibbonControl
{
    public ADXRibbonTab(IContainer container) : base(container) => Controls = new(this);
    public ADXControlCollection Controls { get; }
    public string IdMso { get; set; }
}

public class ADXRibbonGroup : ADXRibbonControl
{
    public ADXRibbonGroup(IContainer container) : base(container) => Controls = new(this);
    public ADXControlCollection Controls { get; }
    public bool AutoScale { get; set; }
    public bool CenterVertically { get; set; }
}

public class ADXRibbonButton : ADXRibbonControl
{
    public ADXRibbonButton(IContainer container) : base(container) { }
    public string Description { get; set; }
    public string ScreenTip { get; set; }
    public string SuperTip { get; set; }
    public ADXRibbonXControlSize Size { get; set; }
    public event ADXRibbonOnAction_EventHandler OnClick;
    /// <summary>Clicks the button in the explorer or inspector <paramref name="context"/>.</summary>
    public bool PerformClick(object context = null, bool pressed = false) =>
        Fire(() => OnClick?.Invoke(this, new RibbonControl(Id, context), pressed));
}

public abstract class ADXCommandBarControl : ADXControl
{
    protected ADXCommandBarControl(IContainer container) : base(container) { }
    public string ControlTag { get; set; }
    public string DescriptionText { get; set; }
    public bool Temporary { get; set; }
    public uint UpdateCounter { get; set; }
    public int BeforeID { get; set; }
    public int AfterID { get; set; }
    public bool BeginGroup { get; set; }
}

public class ADXOlExplorerCommandBar : ADXCommandBarControl
{
    public ADXOlExplorerCommandBar(IContainer container) : base(container) => Controls = new(this);
    public ADXControlCollection Controls { get; }
    public string CommandBarName { get; set; }
    public string CommandBarTag { get; set; }
    public ADXMsoBarPosition Position { get; set; } = ADXMsoBarPosition.msoBarTop;
    /// <summary>Whether the bar also shows in a ribbon UI (kept, not acted on).</summary>
    public bool UseForRibbon { get; set; }
}

public class ADXCommandBarPopup : ADXCommandBarControl
{
    public ADXCommandBarPopup(IContainer container) : base(container) => Controls = new(this);
    public ADXControlCollection Controls { get; }
}

public class ADXCommandBarButton : ADXCommandBarControl
{
    public ADXCommandBarButton(IContainer container) : base(container) { }
    public ADXMsoButtonStyle Style { get; set; }
    public string ShortcutText { get; set; }
    public string TooltipText { get; set; }
    public event ADXClick_EventHandler Click;
    public bool PerformClick() => Fire(() => Click?.Invoke(this));
}

public class ADXBackstageView : ADXRibbonControl
{
    public ADXBackstageView(IContainer container) : base(container) => Controls = new(this);
    public ADXControlCollection Controls { get; }
}

public class ADXBackstageTab : ADXRibbonControl
{
    public ADXBackstageTab(IContainer container) : base(container) { FirstColumn = new(this); SecondColumn = new(this); }
    public ADXControlCollection FirstColumn { get; }
    public ADXControlCollection SecondColumn { get; }
    public int FirstColumnMaxWidth { get; set; }
    public int SecondColumnMaxWidth { get; set; }
}

public class ADXBackstageGroup : ADXRibbonControl
{
    public ADXBackstageGroup(IContainer container) : base(container) { TopItems = new(this); PrimaryItem = new(this); }
    public ADXControlCollection TopItems { get; }
    public ADXControlCollection PrimaryItem { get; }
    public string HelperText { get; set; }
}

public class ADXBackstageLabelControl : ADXRibbonControl
{
    public ADXBackstageLabelControl(IContainer container) : base(container) { }
    public ADXBackstageControlExpandStyle Expand { get; set; }
}

public class ADXBackstageRegularButton : ADXRibbonControl
{
    public ADXBackstageRegularButton(IContainer container) : base(container) { }
    public event ADXRibbonOnClick_EventHandler OnClick;
    public bool PerformClick(object context = null) => Fire(() => OnClick?.Invoke(this, new RibbonControl(Id, context)));
}
