/*
 * Builds the preset gallery. PresetGrid turns its Items into PresetTile buttons, three per row, in
 * a table inside a clipping viewport, and scrolls by giving that table a negative Top.
 * PresetScrollBar paints the thumb and reports requested positions through its Scroll event; the
 * grid clamps each request and writes it back to Value. Callers change Items between BeginUpdate
 * and EndUpdate, since only EndUpdate rebuilds the tiles. CrosshairPreset supplies the catalogue
 * and the search and game filter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ObleTix {
internal sealed class PresetTile : Button
{
    public CrosshairPreset Preset;
    public bool Selected, Hot;
    protected override void OnResize(EventArgs e) {
        base.OnResize(e);
        // Below 2 pixels there is no room for the arcs, so the previous region is kept.
        if (Width < 2 || Height < 2) return;
        using (var path=new GraphicsPath()) {
            // The window region clips the button to a rounded rectangle with corners up to 36
            // pixels across. The replaced region is disposed only after the new one has been
            // assigned.
            int diameter = Math.Min(36, Math.Min(Width, Height));
            path.AddArc(0,0,diameter,diameter,180,90); path.AddArc(Width-diameter,0,diameter,diameter,270,90);
            path.AddArc(Width-diameter,Height-diameter,diameter,diameter,0,90); path.AddArc(0,Height-diameter,diameter,diameter,90,90);
            path.CloseFigure(); var oldRegion=Region; Region=new Region(path); if(oldRegion!=null) oldRegion.Dispose();
        }
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        GradientTheme.PaintSurface(this, e);
        // Colours and border width follow Selected first, then Hot, then the resting state; a
        // selected card gets a 2-pixel border.
        using (var border=new Pen(Selected ? Color.FromArgb(103,236,218) : (Hot ? Color.FromArgb(78,187,174) : Color.FromArgb(56,124,128)), Selected ? 2 : 1))
        using (var path=new GraphicsPath())
        {
            e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
            // The painted outline is inset by 1 pixel so the clip region set in OnResize does not
            // cut the border off.
            int diameter=Math.Min(36,Math.Min(Width,Height)/2);
            path.AddArc(1,1,diameter,diameter,180,90); path.AddArc(Width-diameter-1,1,diameter,diameter,270,90);
            path.AddArc(Width-diameter-1,Height-diameter-1,diameter,diameter,0,90); path.AddArc(1,Height-diameter-1,diameter,diameter,90,90);
            path.CloseFigure();
            using (var fill=new LinearGradientBrush(ClientRectangle,Selected ? Color.FromArgb(39,112,111) : (Hot ? Color.FromArgb(39,78,79) : Color.FromArgb(32,57,64)), Selected ? Color.FromArgb(24,137,130) : (Hot ? Color.FromArgb(31,93,88) : Color.FromArgb(30,73,77)),35f))
                e.Graphics.FillPath(fill,path);
            e.Graphics.DrawPath(border,path);
        }
        // The preview well spans y 8 to 76, so its middle is at y 42, where the crosshair is
        // centred.
        var inner=new Rectangle(8,8,Width-16,68);
        using(var back=new SolidBrush(Color.FromArgb(10,18,27))) {
            using (var path=new GraphicsPath()) { int diameter=Math.Min(30,Math.Min(inner.Width,inner.Height)); path.AddArc(inner.Left,inner.Top,diameter,diameter,180,90); path.AddArc(inner.Right-diameter,inner.Top,diameter,diameter,270,90); path.AddArc(inner.Right-diameter,inner.Bottom-diameter,diameter,diameter,0,90); path.AddArc(inner.Left,inner.Bottom-diameter,diameter,diameter,90,90); path.CloseFigure(); e.Graphics.FillPath(back,path); }
        }
        // Clipping keeps large presets, such as a 37-pixel generated one, inside the well. Restore
        // drops that clip before the focus rectangle is drawn.
        var state=e.Graphics.Save(); e.Graphics.SetClip(inner); CrosshairOverlay.Draw(e.Graphics,new Point(Width/2,42),Preset.Settings); e.Graphics.Restore(state);
        if(Focused) ControlPaint.DrawFocusRectangle(e.Graphics,new Rectangle(4,4,Width-8,Height-8));
    }
}

internal sealed class PresetGrid : Panel
{
    public event EventHandler SelectedIndexChanged;
    /// <summary>
    /// Items must hold CrosshairPreset objects, because EndUpdate casts each one.
    /// </summary>
    public readonly List<object> Items=new List<object>();
    readonly Panel viewport=new Panel{Dock=DockStyle.Fill, AutoScroll=false};
    /// <summary>
    /// AutoSize lets the table grow to the height of all its rows. That height minus the viewport
    /// height is the scroll range.
    /// </summary>
    readonly TableLayoutPanel grid=new TableLayoutPanel{AutoSize=true, ColumnCount=3, GrowStyle=TableLayoutPanelGrowStyle.AddRows, Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right};
    readonly PresetScrollBar scrollBar=new PresetScrollBar{Dock=DockStyle.Right, Width=20};
    /// <summary>
    /// Both are indices into Items, with -1 meaning none. hotTile survives a rebuild, so the
    /// hovered card keeps its highlight.
    /// </summary>
    int selected=-1, hotTile=-1;
    public PresetGrid()
    {
        AutoScroll=false; BackColor=Color.FromArgb(10,15,21); grid.BackColor=BackColor;
        for(int column=0;column<3;column++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f/3f));
        viewport.Controls.Add(grid); Controls.Add(viewport); Controls.Add(scrollBar);
        // Matching the table width to the viewport makes the three percentage columns share the
        // width left of the scroll bar.
        viewport.Resize += delegate { grid.Width=viewport.ClientSize.Width; UpdateScrollBar(); };
        scrollBar.Scroll += delegate(int value) { ScrollTo(value); };
        Resize += delegate { UpdateScrollBar(); };
        // Only the sign of the delta is used, so each wheel event moves 40 pixels whatever its
        // size. The same handler sits on the viewport and on every tile so the wheel works
        // wherever it is delivered.
        MouseWheel += delegate(object sender, MouseEventArgs e) { ScrollTo(scrollBar.Value - Math.Sign(e.Delta)*40); };
        viewport.MouseWheel += delegate(object sender, MouseEventArgs e) { ScrollTo(scrollBar.Value - Math.Sign(e.Delta)*40); };
    }
    /// <summary>
    /// Out-of-range values become -1. Every tile's Selected flag is refreshed, and
    /// SelectedIndexChanged fires even when the index has not changed.
    /// </summary>
    public int SelectedIndex { get { return selected; } set {
        selected=(value>=0 && value<Items.Count) ? value : -1;
        for(int index=0; index<grid.Controls.Count; index++){ var tile=(PresetTile)grid.Controls[index]; tile.Selected=index==selected; tile.Invalidate(); }
        if(SelectedIndexChanged != null) SelectedIndexChanged(this,EventArgs.Empty);
    } }
    /// <summary>
    /// Setting an item that is not in Items clears the selection, because IndexOf returns -1.
    /// </summary>
    public object SelectedItem { get { return selected >= 0 && selected < Items.Count ? Items[selected] : null; } set { SelectedIndex = Items.IndexOf(value); } }
    public event EventHandler ItemActivated;
    public void ClearSelected() { SelectedIndex=-1; }
    /// <summary>
    /// Resets the selection without raising SelectedIndexChanged, so the rebuilt tiles all start
    /// unselected.
    /// </summary>
    public void BeginUpdate() { grid.SuspendLayout(); selected=-1; }
    public void EndUpdate() {
        // Removing a control from its parent does not dispose it, so each old tile is disposed
        // here.
        while(grid.Controls.Count>0){ Control old=grid.Controls[0]; grid.Controls.Remove(old); old.Dispose(); }
        // The row count is the item count divided by three, rounded up, with a minimum of one: 40
        // items give 14 rows, and 0 items give 1.
        grid.RowCount=Math.Max(1,(Items.Count+2)/3);
        grid.RowStyles.Clear();
        // Each 92-pixel row holds an 84-pixel tile plus its 4-pixel top and bottom margins.
        for(int row=0;row<grid.RowCount;row++) grid.RowStyles.Add(new RowStyle(SizeType.Absolute,92));
        for(int index=0;index<Items.Count;index++){
            // A for loop shares one variable across all iterations, so without this copy every
            // handler would see Items.Count.
            int capturedIndex=index;
            CrosshairPreset preset=(CrosshairPreset)Items[index];
            var tile=new PresetTile{Preset=preset,Selected=capturedIndex==selected,Hot=capturedIndex==hotTile,Dock=DockStyle.Fill,Height=84,Margin=new Padding(4),AccessibleName=preset.Player+(String.IsNullOrEmpty(preset.Game)?String.Empty:" - "+preset.Game),UseVisualStyleBackColor=false,FlatStyle=FlatStyle.Flat,TabStop=true};
            tile.FlatAppearance.BorderSize=0;
            tile.MouseEnter += delegate { hotTile=capturedIndex; tile.Hot=true; tile.Invalidate(); };
            tile.MouseLeave += delegate { hotTile=-1; tile.Hot=false; tile.Invalidate(); };
            // The selection is set before ItemActivated is raised, so handlers can read
            // SelectedItem.
            tile.Click += delegate
            { SelectedIndex=capturedIndex; if(ItemActivated != null) ItemActivated(this,EventArgs.Empty); };
            tile.MouseWheel += delegate(object sender, MouseEventArgs e) { ScrollTo(scrollBar.Value - Math.Sign(e.Delta)*40); };
            // Item i goes to column i % 3 of row i / 3; item 7 lands in column 1 of row 2.
            grid.Controls.Add(tile,index%3,index/3);
        }
        grid.ResumeLayout(true);
        // A rebuild returns to the top before the range is recomputed from the new table height.
        ScrollTo(0); UpdateScrollBar();
    }
    void UpdateScrollBar() {
        // Fourteen rows are 1288 pixels, so a 400-pixel viewport gives a Maximum of 888.
        // Re-applying the current value pulls the position back inside a smaller range.
        scrollBar.Maximum=Math.Max(0,grid.Height-viewport.ClientSize.Height);
        scrollBar.ViewportSize=viewport.ClientSize.Height;
        ScrollTo(scrollBar.Value); scrollBar.Invalidate();
    }
    void ScrollTo(int value) {
        // The range is computed here rather than read from the scroll bar, so the clamp holds even
        // before UpdateScrollBar has run.
        int maximum=Math.Max(0,grid.Height-viewport.ClientSize.Height);
        value=Math.Max(0,Math.Min(maximum,value));
        // The table moves up by the scroll amount and the viewport hides what lies above it. The
        // Value setter repaints the thumb only when the value changes.
        if(grid.Top!=-value) grid.Top=-value;
        scrollBar.Value=value;
    }
    /// <summary>
    /// Needs at least three items. Checks that the first three tiles fill columns 0 to 2 of row 0
    /// and are at least 100 pixels wide, then clicks the middle one and expects index 1.
    /// </summary>
    internal void TestThreeColumns() {
        if(grid.Controls.Count<3) throw new Exception("missing preset tiles");
        for(int index=0;index<3;index++) if(grid.GetCellPosition(grid.Controls[index]).Column!=index || grid.GetCellPosition(grid.Controls[index]).Row!=0 || grid.Controls[index].Width<100) throw new Exception("three preset columns");
        ((Button)grid.Controls[1]).PerformClick();
        if(SelectedIndex!=1) throw new Exception("tile click selection");
    }
    /// <summary>
    /// Needs a non-empty Items, because the list of 30 is filled by cycling through it with a
    /// modulo. A negative wheel delta must scroll down and repaint the thumb. The previous
    /// selection is not restored afterwards, because BeginUpdate clears it.
    /// </summary>
    internal void TestScrolling() {
        var original=new List<object>(Items);
        BeginUpdate();
        Items.Clear();
        for(int index=0;index<30;index++) Items.Add(original[index % original.Count]);
        EndUpdate(); Application.DoEvents();
        if(!scrollBar.Visible || Height<240) throw new Exception("preset vertical scroll area");
        for(int index=0;index<grid.Controls.Count;index++) if(grid.GetCellPosition(grid.Controls[index]).Column!=index%3 || grid.GetCellPosition(grid.Controls[index]).Row!=index/3 || grid.Controls[index].Height!=84) throw new Exception("compact preset grid rows");
        bool scrollInvalidated=false;
        InvalidateEventHandler invalidated=delegate { scrollInvalidated=true; };
        scrollBar.Invalidated += invalidated;
        OnMouseWheel(new MouseEventArgs(MouseButtons.None,0,10,10,-120));
        scrollBar.Invalidated -= invalidated;
        if(scrollBar.Value<=0 || grid.Top!=-scrollBar.Value || !scrollInvalidated) throw new Exception("wheel scroll must update and repaint thumb");
        ScrollTo(grid.Height); Application.DoEvents();
        if(grid.Top>=0) throw new Exception("preset list did not scroll");
        BeginUpdate();
        Items.Clear();
        Items.AddRange(original);
        EndUpdate();
        Application.DoEvents();
    }
}

internal sealed class PresetScrollBar : Control
{
    /// <summary>
    /// Mouse input never changes Value directly: it raises Scroll with the requested value, and the
    /// owner must write Value back for the thumb to move.
    /// </summary>
    public event Action<int> Scroll;
    /// <summary>
    /// Maximum is the scroll range and ViewportSize the visible height, both in pixels.
    /// </summary>
    public int Maximum { get; set; }
    public int ViewportSize { get; set; }
    int currentValue, dragOffset;
    bool dragging;
    /// <summary>
    /// Records the thumb rectangle and the bar size that the current Region was built for, so the
    /// region is rebuilt only when the thumb moves or resizes or the bar resizes.
    /// </summary>
    Rectangle thumbRegionBounds;
    Size regionSize;
    public int Value { get { return currentValue; } set {
        int next=Math.Max(0,Math.Min(Maximum,value));
        if(currentValue==next) return;
        currentValue=next; Invalidate();
    } }
    public PresetScrollBar() {
        SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
        BackColor=Color.FromArgb(14,26,38);
    }
    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
        GradientTheme.PaintSurface(this,e);
        // With nothing to scroll, only the background is painted.
        if(Maximum<=0) return;
        int trackHeight=Math.Max(1,Height-4);
        // Thumb height is the track height times the visible share, at least 28 and at most the
        // whole track. A 400-pixel track with ViewportSize 400 and Maximum 888 gives 400*400/1288
        // = 124. The long casts keep the products from overflowing.
        int thumbHeight=Math.Min(trackHeight,Math.Max(28,(int)((long)trackHeight*ViewportSize/Math.Max(1,ViewportSize+Maximum))));
        // The thumb top moves from 2 to 2 + track - thumb as Value goes from 0 to Maximum; at
        // Value 444 it sits at 2 + 276*444/888 = 140.
        int thumbY=2+(int)((long)(trackHeight-thumbHeight)*Value/Maximum);
        using (var fill=new SolidBrush(Color.FromArgb(42,118,164)))
        using (var path=new GraphicsPath()) {
            // The pill is two half circles whose diameter is the smaller of the inner width and
            // the thumb height; a 20-pixel bar gives a 12-pixel-wide thumb.
            int width=Math.Min(Width-8,thumbHeight);
            path.AddArc(4,thumbY,width,width,180,180); path.AddArc(4,thumbY+thumbHeight-width,width,width,0,180); path.CloseFigure();
            var shapeBounds=new Rectangle(4,thumbY,Width-8,thumbHeight);
            // Region becomes the thumb shape widened by a 2-pixel pen joined with the track, so a
            // press above or below the thumb still reaches OnMouseDown and pages the list.
            if(shapeBounds!=thumbRegionBounds || Size!=regionSize) {
                Region oldRegion=Region;
                var expandedRegion=new Region(path);
                using(var expandedPath=(GraphicsPath)path.Clone())
                using(var outline=new Pen(Color.FromArgb(18,31,40),2f))
                {
                    expandedPath.Widen(outline);
                    expandedRegion.Union(expandedPath);
                }
                expandedRegion.Union(new Rectangle(0,2,Width,trackHeight));
                Region=expandedRegion;
                if(oldRegion!=null) oldRegion.Dispose();
                thumbRegionBounds=shapeBounds; regionSize=Size;
            }
            e.Graphics.FillPath(fill,path);
        }
    }
    protected override void OnMouseDown(MouseEventArgs e) {
        if(e.Button!=MouseButtons.Left) return;
        int trackHeight=Math.Max(1,Height-4);
        // Geometry uses the same formulas as OnPaint and must stay in step with them; with nothing
        // to scroll, the thumb fills the track.
        int thumbHeight=Maximum<=0?trackHeight:Math.Min(trackHeight,Math.Max(28,(int)((long)trackHeight*ViewportSize/Math.Max(1,ViewportSize+Maximum))));
        int thumbY=2+(Maximum<=0?0:(int)((long)(trackHeight-thumbHeight)*Value/Maximum));
        // A press on the thumb starts a drag and captures the mouse, keeping the grab offset so
        // the thumb does not jump. A press above or below the thumb requests a page of 80 pixels.
        if(e.Y>=thumbY && e.Y<=thumbY+thumbHeight) { dragging=true; dragOffset=e.Y-thumbY; Capture=true; }
        else ChangeValue(Value+(e.Y<thumbY?-80:80));
    }
    protected override void OnMouseMove(MouseEventArgs e) {
        if(!dragging) return;
        int trackHeight=Math.Max(1,Height-4);
        int thumbHeight=Maximum<=0?trackHeight:Math.Min(trackHeight,Math.Max(28,(int)((long)trackHeight*ViewportSize/Math.Max(1,ViewportSize+Maximum))));
        // The thumb top is held inside the track and converted back to a value; with the numbers
        // above, y 140 gives 138*888/276 = 444.
        int y=Math.Max(2,Math.Min(2+trackHeight-thumbHeight,e.Y-dragOffset));
        ChangeValue((int)((long)(y-2)*Maximum/Math.Max(1,trackHeight-thumbHeight)));
    }
    protected override void OnMouseUp(MouseEventArgs e) { dragging=false; Capture=false; }
    /// <summary>
    /// Losing capture, for example to another window, also ends a drag.
    /// </summary>
    protected override void OnMouseCaptureChanged(EventArgs e) { base.OnMouseCaptureChanged(e); if(!Capture) dragging=false; }
    /// <summary>
    /// Clamps the request and raises Scroll only when it differs from the current Value.
    /// </summary>
    void ChangeValue(int value) {
        value=Math.Max(0,Math.Min(Maximum,value));
        if(value!=Value && Scroll!=null) Scroll(value);
    }
}

internal sealed class CrosshairPreset
{
    public const string CheckedOn="07.12.2026";
    /// <summary>
    /// Returns a new list on each call, with the hand-made entries first and the 30 generated ones
    /// after them. Opacity is a percentage, so a source alpha of 220 out of 255 becomes 86.
    /// </summary>
    public static List<CrosshairPreset> Catalog() {
        var presets=new List<CrosshairPreset> {
            new CrosshairPreset{Player="donk",Game="CS2",Team="Team Spirit",Source="https://prosettings.net/players/donk/",Original="Длина 2, толщина 2, зазор 1; RGB 0/255/144; opacity 255.",Settings=new CrosshairSettings{Shape=3,Size=8,Thickness=2,Gap=1,Opacity=100,Color=Color.FromArgb(0,255,144)}},
            new CrosshairPreset{Player="ZywOo",Game="CS2",Team="Team Vitality",Source="https://prosettings.net/players/zywoo/",Original="Static Cross; length 2, thickness 2, gap 2; RGB 123/215/234; opacity 220.",Settings=new CrosshairSettings{Shape=3,Size=8,Thickness=2,Gap=2,Opacity=86,Color=Color.FromArgb(123,215,234)}},
            new CrosshairPreset{Player="m0NESY",Game="CS2",Team="Falcons Esports",Source="https://prosettings.net/players/m0nesy/",Original="Static Cross; length 2, thickness 1, gap 1; RGB 0/255/255; opacity 255.",Settings=new CrosshairSettings{Shape=3,Size=8,Thickness=1,Gap=1,Opacity=100,Color=Color.Cyan}},
            new CrosshairPreset{Player="NiKo",Game="CS2",Team="Falcons Esports",Source="https://prosettings.net/players/niko/",Original="Static Cross; length 2, thickness 3, gap 2; RGB 0/255/145; opacity 255.",Settings=new CrosshairSettings{Shape=3,Size=8,Thickness=3,Gap=2,Opacity=100,Color=Color.FromArgb(0,255,145)}},
            new CrosshairPreset{Player="ropz",Game="CS2",Team="Team Vitality",Source="https://prosettings.net/players/ropz/",Original="Static Cross; length 4, thickness 1, gap 2; RGB 0/255/0; opacity 255.",Settings=new CrosshairSettings{Shape=3,Size=10,Thickness=1,Gap=2,Opacity=100,Color=Color.Lime}},
            new CrosshairPreset{Player="s1mple",Game="CS2",Team="BC.Game",Source="https://prosettings.net/players/s1mple/",Original="Static Cross; length 3, thickness 2, gap 2; RGB 0/255/223; opacity 255.",Settings=new CrosshairSettings{Shape=3,Size=8,Thickness=2,Gap=2,Opacity=100,Color=Color.FromArgb(0,255,223)}},
            new CrosshairPreset{Player="device",Game="CS2",Team="100 Thieves",Source="https://prosettings.net/players/device/",Original="Static Cross; length 2, thickness 2, gap 1; RGB 0/255/255; opacity 255.",Settings=new CrosshairSettings{Shape=3,Size=8,Thickness=2,Gap=1,Opacity=100,Color=Color.Cyan}},
            new CrosshairPreset{Player="aspas",Game="VALORANT",Team="FUT Esports",Source="https://prosettings.net/players/aspas/",Original="Внутренние линии: длина 4, толщина 2, offset 0; белый; opacity 1.",Settings=new CrosshairSettings{Shape=0,Size=8,Thickness=2,Gap=0,Opacity=100,Color=Color.White}},
            new CrosshairPreset{Player="TenZ",Game="VALORANT",Team="T1",Source="https://prosettings.net/players/tenz/",Original="Внутренние линии: длина 2, толщина 2, offset 1; cyan; opacity 1; outline opacity 0.",Settings=new CrosshairSettings{Shape=3,Size=8,Thickness=2,Gap=2,Opacity=100,Color=Color.Cyan}},
            new CrosshairPreset{Player="yay",Game="VALORANT",Team="Masterclass",Source="https://prosettings.net/players/yay/",Original="Код VALORANT: белый цвет, контур и центральная точка; игровой контур здесь не воспроизводится.",Settings=new CrosshairSettings{Shape=2,Size=8,Thickness=2,Gap=0,Opacity=100,Color=Color.White}}
        };
        presets.AddRange(OriginalPresets());
        return presets;
    }
    /// <summary>
    /// The 30 entries are derived from the index alone, so the list is identical on every call.
    /// </summary>
    static List<CrosshairPreset> OriginalPresets() {
        Color[] colors={Color.Cyan,Color.Lime,Color.White,Color.Magenta,Color.Yellow,Color.FromArgb(255,96,64),Color.FromArgb(90,180,255),Color.FromArgb(255,128,210),Color.FromArgb(160,255,80),Color.FromArgb(255,190,70)};
        var presets=new List<CrosshairPreset>();
        for(int index=0; index<30; index++) {
            // Size runs from 8 to 37, thickness from 1 to 4, gap from 0 to 6 and opacity from 72
            // to 100 percent, while the shape cycles through 0 to 3. Index 5 gives a ring of size
            // 13, thickness 2, gap 5 and opacity 88.
            int size=8+(index*7)%30, thickness=1+index%4, gap=index%7, opacity=72+(index*9)%29;
            var settings=new CrosshairSettings{Shape=index%4,Size=size,Thickness=thickness,Gap=gap,Opacity=opacity,Color=colors[index%colors.Length]};
            // The label number is zero-padded to two digits, 01 to 30. The description ends with
            // the colour as six hexadecimal RGB digits.
            presets.Add(new CrosshairPreset{IsOriginal=true,Player="Авторский "+(index+1).ToString("00"),Game="Calvino",Team="Calvino",Source=String.Empty,Original="Авторский пресет Calvino; форма "+settings.Shape+", размер "+settings.Size+", толщина "+settings.Thickness+", зазор "+settings.Gap+", непрозрачность "+settings.Opacity+"%, цвет #"+settings.Color.R.ToString("X2")+settings.Color.G.ToString("X2")+settings.Color.B.ToString("X2")+".",Settings=settings});
        }
        return presets;
    }
    public bool IsCustom, IsOriginal;
    public string Player, Game, Team, Source, Original;
    public CrosshairSettings Settings;
    /// <summary>
    /// Custom presets pass any game filter, and so does the catch-all game label. The trimmed
    /// search text is matched case-insensitively anywhere in player, team and game, so an empty
    /// search matches everything; search must not be null.
    /// </summary>
    public bool Matches(string search, string game) {
        return (IsCustom || game=="Все игры" || Game==game) && (Player+" "+Team+" "+Game).IndexOf(search.Trim(), StringComparison.OrdinalIgnoreCase)>=0;
    }
}
}
