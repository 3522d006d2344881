/*
 * Builds the live pane's whole visual tree in code: the constructor calls InitializeComponent,
 * which creates a five-row grid, fills it from one builder per row, and then attaches a name scope
 * holding the named parts. Almost every part is wired to the inherited DataContext through plain
 * path bindings made by Bound. So the view model's properties and commands decide what shows, what
 * is enabled and what each button does. Visible strings go through Tr, which asks TrExtension for
 * each key and then binds or sets the result. Icons and the corner radius come from one-time
 * application resource lookups. The preview scales a fixed 640 by 360 stage to the frame's size,
 * layering the song canvas, an idle message and a blanked badge.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Lyra.App.Presentation;
using Lyra.App.Services;
using Lyra.App.ViewModels;

namespace Lyra.App.Views
{
    /// <summary>
    /// The Live pane.
    /// </summary>
    public partial class LivePane : UserControl
    {
        /// <summary>
        /// Handles to the named parts, assigned by the builders during construction; each one is
        /// also registered under the same name in the pane's name scope.
        /// </summary>
        internal Grid Root;
        internal Border PreviewFrame;
        internal SongCanvas Preview;
        internal Border JumpBox;
        internal ScrollViewer JumpScroll;
        internal StackPanel ControlsPanel;

        /// <summary>
        /// Rows come from each builder's Grid.SetRow: header 0 (no row set, so the default),
        /// preview 1, song info 2, jump box 3 and controls 4, the last taking the leftover height
        /// through the star row. The name scope is filled while building, attached to the pane, and
        /// only then completed. A completed Avalonia NameScope refuses further Register calls, so
        /// any new named part must be registered inside a builder.
        /// </summary>
        private void InitializeComponent()
        {
            var names = new NameScope();

            Root = new Grid
            {
                Name = "Root",
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*"),
                Margin = new Thickness(16, 14, 16, 14)
            };
            names.Register("Root", Root);
            Content = Root;

            Root.Children.Add(BuildHeader());
            Root.Children.Add(BuildPreview(names));
            Root.Children.Add(BuildSongInfo());
            Root.Children.Add(BuildJumpBox(names));
            Root.Children.Add(BuildControls(names));

            NameScope.SetNameScope(this, names);
            names.Complete();
        }

        /// <summary>
        /// Header row in three columns: the live indicator, the status text, and the output
        /// selector sized to its content at the right, while the status takes the rest.
        /// </summary>
        private Grid BuildHeader()
        {
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                MinHeight = 30
            };

            // Panel stacks its children on one spot, so the glow and the smaller centred dot
            // overlap inside the same 18 by 18 square.
            var indicator = new Panel
            {
                Width = 18,
                Height = 18,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            var glow = new Border { Classes = { "liveGlow" } };
            // BindClass adds the style class while the bound value is true and removes it
            // otherwise. Glow and dot follow different properties, IsOnAir and IsLive, so each can
            // change without the other.
            glow.BindClass("onAir", Bound("IsOnAir"), null);
            indicator.Children.Add(glow);
            var dot = new Border
            {
                Classes = { "liveDot" },
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            dot.BindClass("live", Bound("IsLive"), null);
            indicator.Children.Add(dot);
            header.Children.Add(indicator);

            // Title and hint overlap in one Panel and are bound to IsLive and its negation, so
            // exactly one of them is visible at a time.
            var status = new Panel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(status, 1);
            var title = new TextBlock { Classes = { "label", "liveLabel" } };
            title.BindClass("onAir", Bound("IsOnAir"), null);
            Tr(title, TextBlock.TextProperty, "live.title");
            title.Bind(IsVisibleProperty, Bound("IsLive"));
            status.Children.Add(title);
            var choose = new TextBlock { Classes = { "quiet" } };
            Tr(choose, TextBlock.TextProperty, "live.choose");
            // The leading ! makes Avalonia's binding negate the boolean before it reaches
            // IsVisible.
            choose.Bind(IsVisibleProperty, Bound("!IsLive"));
            status.Children.Add(choose);
            header.Children.Add(status);

            // The output selector appears only while live. Each of its three segments gets the on
            // class from its own boolean, so which segment looks selected depends wholly on the
            // view model.
            var outputs = new Border { Classes = { "well" }, Padding = new Thickness(2) };
            Grid.SetColumn(outputs, 2);
            outputs.Bind(IsVisibleProperty, Bound("IsLive"));
            var segments = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };

            var hereContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            var hereIcon = Icon("Icon.FullScreen");
            hereIcon.FontSize = 12;
            hereContent.Children.Add(hereIcon);
            hereContent.Children.Add(TrText("live.here"));
            var here = Segment("IsHere", "ShowHereCommand", "live.here.tip", hereContent);
            KeyHints.SetKeys(here, "F5");
            segments.Children.Add(here);

            var windowContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            var windowIcon = Icon("Icon.Screen");
            windowIcon.FontSize = 12;
            windowContent.Children.Add(windowIcon);
            var windowLabel = new TextBlock();
            // The window segment's label comes from the view model instead of a translation key,
            // unlike the other two segments.
            windowLabel.Bind(TextBlock.TextProperty, Bound("WindowLabel"));
            windowContent.Children.Add(windowLabel);
            segments.Children.Add(Segment("IsWindow", "ShowWindowCommand", "live.output.windowTip", windowContent));

            segments.Children.Add(Segment("IsOff", "ShowNowhereCommand", "live.output.offTip", TrText("live.output.off")));

            outputs.Child = segments;
            header.Children.Add(outputs);
            return header;
        }

        /// <summary>
        /// Builds the preview in row 1 and returns the frame; ClipToBounds keeps the scaled stage
        /// inside the rounded border.
        /// </summary>
        private Border BuildPreview(NameScope names)
        {
            PreviewFrame = new Border
            {
                Name = "PreviewFrame",
                Margin = new Thickness(0, 10, 0, 0),
                ClipToBounds = true,
                BorderThickness = new Thickness(1),
                Background = new ImmutableSolidColorBrush(0xFF000000)
            };
            names.Register("PreviewFrame", PreviewFrame);
            Grid.SetRow(PreviewFrame, 1);
            Tr(PreviewFrame, ToolTip.TipProperty, "live.preview.tip");
            // Only a CornerRadius resource is applied; when the lookup fails or returns another
            // type, the frame keeps its default corners.
            if (Resource("Lyra.Radius.Md") is CornerRadius radius)
                PreviewFrame.CornerRadius = radius;
            // The border brush follows the resource through GetResourceObservable, which looks it
            // up from the frame's place in the tree and pushes new values when resources change,
            // unlike the one-time Resource lookups used elsewhere.
            PreviewFrame.Bind(Border.BorderBrushProperty, PreviewFrame.GetResourceObservable("Lyra.LineSoft"));

            // The stage has a fixed 640 by 360 logical size and the Uniform Viewbox scales it to
            // fit. In a 320-wide frame the scale is 0.5 and the preview is 180 high, so the canvas
            // always lays out as if at full size.
            var stage = new Panel { Width = 640, Height = 360 };
            PreviewFrame.Child = new Viewbox { Stretch = Stretch.Uniform, Child = stage };

            Preview = new SongCanvas { Name = "Preview" };
            names.Register("Preview", Preview);
            // Every canvas property comes from the State object on the DataContext: song, theme,
            // mode, offset, text opacity, splash number and slide. The preview therefore shows
            // whatever State currently holds.
            Preview.Bind(SongCanvas.SongProperty, Bound("State.Song"));
            Preview.Bind(SongCanvas.SongThemeProperty, Bound("State.Theme"));
            Preview.Bind(SongCanvas.ModeProperty, Bound("State.Mode"));
            Preview.Bind(SongCanvas.OffsetProperty, Bound("State.Offset"));
            Preview.Bind(SongCanvas.TextOpacityProperty, Bound("State.TextOpacity"));
            Preview.Bind(SongCanvas.SplashNumberProperty, Bound("State.SplashNumber"));
            Preview.Bind(SongCanvas.SlideProperty, Bound("State.SlideIndex"));
            // Set locally once and not bound, unlike the other canvas properties, so the preview
            // always asks the canvas for its indicator.
            Preview.ShowIndicator = true;
            stage.Children.Add(Preview);

            // The idle message sits over the canvas in the same stage and shows only while not
            // live; its foreground is half-transparent white.
            var nothing = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0x80FFFFFF),
                FontSize = 22,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Tr(nothing, TextBlock.TextProperty, "live.nothing");
            nothing.Bind(IsVisibleProperty, Bound("!IsLive"));
            stage.Children.Add(nothing);

            // Badge at the stage's top right, shown whenever State.IsBlank is true. Added last
            // to the stage's Children, it paints above both the canvas and the idle message.
            var blanked = new Border
            {
                Background = new ImmutableSolidColorBrush(0xCC000000),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(12),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top
            };
            blanked.Bind(IsVisibleProperty, Bound("State.IsBlank"));
            var blankedText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                FontSize = 16
            };
            Tr(blankedText, TextBlock.TextProperty, "live.blanked");
            blanked.Child = blankedText;
            stage.Children.Add(blanked);

            return PreviewFrame;
        }

        /// <summary>
        /// Song details in row 2, hidden while not live: a title line, then a detail line with
        /// the song's source and slide position.
        /// </summary>
        private StackPanel BuildSongInfo()
        {
            var info = new StackPanel { Margin = new Thickness(0, 12, 0, 0), Spacing = 2 };
            Grid.SetRow(info, 2);
            info.Bind(IsVisibleProperty, Bound("IsLive"));

            var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // Its Text is never set here, so it shows only what styling for the songIcon class
            // supplies.
            titleRow.Children.Add(new TextBlock { Classes = { "songIcon" }, FontSize = 14 });
            var title = new TextBlock { Classes = { "h3" }, TextTrimming = TextTrimming.CharacterEllipsis };
            title.Bind(TextBlock.TextProperty, Bound("Title"));
            titleRow.Children.Add(title);
            info.Children.Add(titleRow);

            var detailRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            // MaxWidth caps the source at 240 so a long name is trimmed with an ellipsis and
            // leaves room for the position; inside a horizontal StackPanel nothing else would
            // limit its width.
            var source = new TextBlock
            {
                Classes = { "quiet" },
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 240
            };
            source.Bind(TextBlock.TextProperty, Bound("SourceLabel"));
            source.Bind(IsVisibleProperty, Bound("HasSource"));
            detailRow.Children.Add(source);
            var position = new TextBlock { Classes = { "quiet" } };
            position.Bind(TextBlock.TextProperty, Bound("SlidePosition"));
            detailRow.Children.Add(position);
            info.Children.Add(detailRow);

            return info;
        }

        /// <summary>
        /// Jump lists in row 3, shown while HasJumps is true: slide buttons first, then anchor
        /// buttons, in one vertically scrolling stack.
        /// </summary>
        private Border BuildJumpBox(NameScope names)
        {
            JumpBox = new Border
            {
                Name = "JumpBox",
                Classes = { "jumpBox" },
                Margin = new Thickness(0, 14, 0, 14)
            };
            names.Register("JumpBox", JumpBox);
            Grid.SetRow(JumpBox, 3);
            JumpBox.Bind(IsVisibleProperty, Bound("HasJumps"));

            JumpScroll = new ScrollViewer
            {
                Name = "JumpScroll",
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            names.Register("JumpScroll", JumpScroll);
            JumpBox.Child = JumpScroll;

            var lists = new StackPanel { Spacing = 10, Margin = new Thickness(6) };
            JumpScroll.Content = lists;

            // FuncTemplate calls the panel builder to create this list's items panel, and
            // FuncDataTemplate<SlideButton> builds one control per item that is a SlideButton.
            // Items of any other type don't match this template.
            var slides = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel>(BuildSlidesPanel),
                ItemTemplate = new FuncDataTemplate<SlideButton>(BuildSlideButton)
            };
            slides.Bind(ItemsControl.ItemsSourceProperty, Bound("Slides"));
            // Each list also hides on its own Has flag, separately from whatever its items source
            // contains.
            slides.Bind(IsVisibleProperty, Bound("HasSlides"));
            lists.Children.Add(slides);

            var anchors = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel>(BuildAnchorsPanel),
                ItemTemplate = new FuncDataTemplate<AnchorButton>(BuildAnchorButton)
            };
            anchors.Bind(ItemsControl.ItemsSourceProperty, Bound("Anchors"));
            anchors.Bind(IsVisibleProperty, Bound("HasAnchors"));
            lists.Children.Add(anchors);

            return JumpBox;
        }

        /// <summary>
        /// Stacks the four control rows in row 4, in the order step row, neighbour titles, theme
        /// row and actions; the whole stack is hidden while not live.
        /// </summary>
        private StackPanel BuildControls(NameScope names)
        {
            ControlsPanel = new StackPanel
            {
                Name = "ControlsPanel",
                VerticalAlignment = VerticalAlignment.Top,
                Spacing = 10,
                Margin = new Thickness(0, 4, 0, 0)
            };
            names.Register("ControlsPanel", ControlsPanel);
            Grid.SetRow(ControlsPanel, 4);
            ControlsPanel.Bind(IsVisibleProperty, Bound("IsLive"));

            ControlsPanel.Children.Add(BuildStepRow());
            ControlsPanel.Children.Add(BuildNeighbourSongs());
            ControlsPanel.Children.Add(BuildThemeRow());
            ControlsPanel.Children.Add(BuildActionRow());

            return ControlsPanel;
        }

        /// <summary>
        /// Previous-song and next-song buttons sit in the two Auto columns at the edges, and the
        /// slide controls fill the star column between them.
        /// </summary>
        private Grid BuildStepRow()
        {
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 6
            };

            row.Children.Add(SongStep("PreviousSongCommand", "PreviousKey", "PreviousLabel", "Icon.SongPrevious"));

            var well = new Border { Classes = { "well" }, Padding = new Thickness(6) };
            Grid.SetColumn(well, 1);
            var stack = new StackPanel { Spacing = 6 };

            var slideNav = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            // The slide stepper hides when there are no slide buttons, while the paging row below
            // it stays visible.
            slideNav.Bind(IsVisibleProperty, Bound("HasSlides"));

            var previousSlide = new Button { Classes = { "icon" }, Content = Icon("Icon.SlidePrevious") };
            previousSlide.Bind(Button.CommandProperty, Bound("PreviousSlideCommand"));
            // Hint keys here are fixed strings, whereas the song step buttons take theirs from the
            // view model.
            KeyHints.SetKeys(previousSlide, "Left");
            Tr(previousSlide, ToolTip.TipProperty, "live.previousSlide");
            slideNav.Children.Add(previousSlide);

            var slideLabel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(slideLabel, 1);
            var slideIcon = Icon("Icon.Slide");
            slideIcon.FontSize = 12;
            slideLabel.Children.Add(slideIcon);
            var slideText = new TextBlock();
            slideText.Bind(TextBlock.TextProperty, Bound("SlidePosition"));
            slideLabel.Children.Add(slideText);
            slideNav.Children.Add(slideLabel);

            var nextSlide = new Button { Classes = { "icon" }, Content = Icon("Icon.SlideNext") };
            Grid.SetColumn(nextSlide, 2);
            nextSlide.Bind(Button.CommandProperty, Bound("NextSlideCommand"));
            KeyHints.SetKeys(nextSlide, "Right");
            Tr(nextSlide, ToolTip.TipProperty, "live.nextSlide");
            slideNav.Children.Add(nextSlide);

            stack.Children.Add(slideNav);

            // Four equal columns for top, page up, page down and end. UniformGrid gives each
            // button a quarter of the width left after the three 4-pixel gaps; for example, 300
            // wide leaves 72 each.
            var paging = new UniformGrid { Columns = 4, ColumnSpacing = 4 };
            paging.Children.Add(NavButton("TopCommand", "Home", "live.top", "Icon.Top"));
            paging.Children.Add(NavButton("PageUpCommand", "Shift+Space", "live.pageUp", "Icon.Up"));
            paging.Children.Add(NavButton("PageDownCommand", "Space", "live.pageDown", "Icon.Down"));
            paging.Children.Add(NavButton("EndCommand", "End", "live.end", "Icon.End"));
            stack.Children.Add(paging);

            well.Child = stack;
            row.Children.Add(well);

            var nextSong = SongStep("NextSongCommand", "NextKey", "NextLabel", "Icon.SongNext");
            Grid.SetColumn(nextSong, 2);
            row.Children.Add(nextSong);

            return row;
        }

        /// <summary>
        /// Shows the previous and next song titles below the step row, hidden when HasNeighbors is
        /// false. The columns *,12,* split the width into two equal halves around a fixed 12-pixel
        /// gap, so 312 gives 150 each. The next title is right-aligned toward the right edge.
        /// </summary>
        private Grid BuildNeighbourSongs()
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*") };
            row.Bind(IsVisibleProperty, Bound("HasNeighbors"));

            var previous = new TextBlock
            {
                Classes = { "quiet" },
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            previous.Bind(TextBlock.TextProperty, Bound("PreviousLabel"));
            row.Children.Add(previous);

            var next = new TextBlock
            {
                Classes = { "quiet" },
                FontSize = 12,
                TextAlignment = TextAlignment.Right,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(next, 2);
            next.Bind(TextBlock.TextProperty, Bound("NextLabel"));
            row.Children.Add(next);

            return row;
        }

        /// <summary>
        /// Icon, theme picker, reset and controls toggle share one row; only the picker's star
        /// column stretches, so the reset button appearing or disappearing changes the picker's
        /// width.
        /// </summary>
        private Grid BuildThemeRow()
        {
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                ColumnSpacing = 8,
                Margin = new Thickness(0, 4, 0, 0)
            };

            var palette = Icon("Icon.Palette");
            palette.FontSize = 13;
            palette.Opacity = 0.7;
            palette.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(palette);

            var themes = new ComboBox { Classes = { "compact" } };
            Grid.SetColumn(themes, 1);
            // The override class and the reset button both follow HasThemeOverride, so the picker
            // is marked exactly when a reset is offered.
            themes.BindClass("override", Bound("HasThemeOverride"), null);
            themes.Bind(ItemsControl.ItemsSourceProperty, Bound("ThemeChoices"));
            // SelectedItem binds two-way by default in Avalonia, so picking a theme writes
            // LiveTheme back to the view model.
            themes.Bind(SelectingItemsControl.SelectedItemProperty, Bound("LiveTheme"));
            themes.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Stretch plus a locally set MinWidth of 0 overrides any minimum the compact style
            // sets, letting the picker shrink into whatever the star column leaves.
            themes.MinWidth = 0;
            Tr(themes, ToolTip.TipProperty, "live.theme.tip");
            row.Children.Add(themes);

            var reset = new Button { Classes = { "subtle" } };
            Grid.SetColumn(reset, 2);
            Tr(reset, ContentControl.ContentProperty, "live.theme.reset");
            reset.Bind(Button.CommandProperty, Bound("ResetThemeCommand"));
            reset.Bind(IsVisibleProperty, Bound("HasThemeOverride"));
            Tr(reset, ToolTip.TipProperty, "live.theme.resetTip");
            row.Children.Add(reset);

            var controls = new ToggleButton { Classes = { "compact" } };
            Grid.SetColumn(controls, 3);
            // IsChecked binds two-way by default, so toggling writes State.ControlsOn directly,
            // without a command.
            controls.Bind(ToggleButton.IsCheckedProperty, Bound("State.ControlsOn"));
            Tr(controls, ToolTip.TipProperty, "live.controls.tip");
            KeyHints.SetKeys(controls, "C");
            var controlsContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            var controlsIcon = Icon("Icon.Controls");
            controlsIcon.FontSize = 12;
            controlsContent.Children.Add(controlsIcon);
            controlsContent.Children.Add(TrText("live.controls"));
            controls.Content = controlsContent;
            row.Children.Add(controls);

            return row;
        }

        /// <summary>
        /// Three equal columns for blank, mode and stop. The margins 0/4, 2/2 and 4/0 take 4 pixels
        /// from every button and leave 6-pixel gaps, so at 306 wide each column is 102 and each
        /// button 98.
        /// </summary>
        private Grid BuildActionRow()
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*") };

            var blank = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 4, 0)
            };
            blank.Bind(Button.CommandProperty, Bound("ToggleBlankCommand"));
            KeyHints.SetKeys(blank, "B");
            Tr(blank, ToolTip.TipProperty, "live.blankTip");
            blank.Content = IconLabel("Icon.Blank", "live.blank", HorizontalAlignment.Center);
            row.Children.Add(blank);

            var mode = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(2, 0, 2, 0)
            };
            Grid.SetColumn(mode, 1);
            mode.Bind(Button.CommandProperty, Bound("ToggleModeCommand"));
            Tr(mode, ToolTip.TipProperty, "live.modeTip");
            // Both labels share one Panel and only the one matching IsDarkMode is visible: in dark
            // mode the button offers the switch to light, otherwise the switch to dark.
            var modeContent = new Panel { HorizontalAlignment = HorizontalAlignment.Center };
            var toLight = IconLabel("Icon.Sun", "live.toLight", HorizontalAlignment.Stretch);
            toLight.Bind(IsVisibleProperty, Bound("IsDarkMode"));
            modeContent.Children.Add(toLight);
            var toDark = IconLabel("Icon.Moon", "live.toDark", HorizontalAlignment.Stretch);
            toDark.Bind(IsVisibleProperty, Bound("!IsDarkMode"));
            modeContent.Children.Add(toDark);
            mode.Content = modeContent;
            row.Children.Add(mode);

            var stop = new Button
            {
                Classes = { "danger" },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(4, 0, 0, 0)
            };
            Grid.SetColumn(stop, 2);
            stop.Bind(Button.CommandProperty, Bound("StopCommand"));
            KeyHints.SetKeys(stop, "Esc");
            Tr(stop, ToolTip.TipProperty, "live.stopTip");
            stop.Content = IconLabel("Icon.Stop", "live.stop", HorizontalAlignment.Center);
            row.Children.Add(stop);

            return row;
        }

        /// <summary>
        /// Makes one segment of the output selector: on tracks the given boolean, the command comes
        /// from the DataContext, and the caller supplies the content.
        /// </summary>
        private static Button Segment(string onPath, string commandPath, string tipKey, object content)
        {
            var button = new Button { Classes = { "seg" } };
            button.BindClass("on", Bound(onPath), null);
            button.Bind(Button.CommandProperty, Bound(commandPath));
            Tr(button, ToolTip.TipProperty, tipKey);
            button.Content = content;
            return button;
        }

        /// <summary>
        /// Builds a previous or next song button. IsEnabled is bound to HasNeighbors in addition to
        /// the command, so the button is disabled whenever that flag is false. The tooltip shows
        /// the target song's title instead of a translated text.
        /// </summary>
        private static Button SongStep(string commandPath, string keysPath, string titlePath, string iconKey)
        {
            var button = new Button { Classes = { "songStep" } };
            button.Bind(Button.CommandProperty, Bound(commandPath));
            button.Bind(IsEnabledProperty, Bound("HasNeighbors"));
            button.Bind(KeyHints.KeysProperty, Bound(keysPath));
            button.Bind(ToolTip.TipProperty, Bound(titlePath));
            button.Content = Icon(iconKey);
            return button;
        }

        /// <summary>
        /// Icon-only button with a fixed key hint and a translated tooltip, stretched to fill its
        /// cell.
        /// </summary>
        private static Button NavButton(string commandPath, string keys, string tipKey, string iconKey)
        {
            var button = new Button
            {
                Classes = { "icon" },
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            button.Bind(Button.CommandProperty, Bound(commandPath));
            KeyHints.SetKeys(button, keys);
            Tr(button, ToolTip.TipProperty, tipKey);
            button.Content = Icon(iconKey);
            return button;
        }

        /// <summary>
        /// Icon and translated label side by side; the caller picks the alignment, so the mode
        /// button's overlapping labels stretch while the others centre.
        /// </summary>
        private static StackPanel IconLabel(string iconKey, string textKey, HorizontalAlignment alignment)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                HorizontalAlignment = alignment
            };
            var icon = Icon(iconKey);
            icon.FontSize = 12;
            panel.Children.Add(icon);
            panel.Children.Add(TrText(textKey));
            return panel;
        }

        /// <summary>
        /// Icon glyphs are looked up once as application string resources; a missing key or a
        /// non-string value gives null text, so the icon shows empty instead of failing.
        /// </summary>
        private static TextBlock Icon(string key)
        {
            var icon = new TextBlock { Text = Resource(key) as string };
            icon.Classes.Add("icon");
            return icon;
        }

        private static TextBlock TrText(string key)
        {
            var text = new TextBlock();
            Tr(text, TextBlock.TextProperty, key);
            return text;
        }

        /// <summary>
        /// Asks TrExtension for the key's value outside XAML, passing a null service provider,
        /// which works only as long as its ProvideValue doesn't use the provider. A binding result
        /// is attached so the property follows it; any other result is set once as a fixed value.
        /// </summary>
        private static void Tr(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            object value = new TrExtension(key).ProvideValue(null!);
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }

        /// <summary>
        /// Looks the key up in the application's resources. The result is null when there is no
        /// current application or the key isn't found, and it is read once, so later resource
        /// changes don't reach callers.
        /// </summary>
        private static object Resource(string key)
        {
            return Application.Current?.FindResource(key);
        }

        /// <summary>
        /// Plain path binding resolved against the target's inherited DataContext with the
        /// property's default mode; a wrong path only produces a binding error, not an exception.
        /// </summary>
        private static Binding Bound(string path)
        {
            return new Binding(path);
        }

        private static Panel BuildSlidesPanel() => new WrapPanel { ItemSpacing = 4, LineSpacing = 4 };

        private static Panel BuildAnchorsPanel() => new StackPanel { Spacing = 2 };

        /// <summary>Slide chip: the slide's name; a click shows that slide.</summary>
        private static Control BuildSlideButton(SlideButton slide, INameScope _)
        {
            var button = new Button
            {
                Classes = { "chip" },
                [!Button.CommandProperty] = new Binding("DataContext.ShowSlideCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
                },
                CommandParameter = slide,
                Content = new TextBlock { Text = slide.Label, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 160 },
            };
            // Adds or removes the "current" class as the item's IsCurrent value changes.
            button.BindClass("current", new Binding(nameof(PlaceButton.IsCurrent)), null!);
            return button;
        }

        /// <summary>Anchor row: the key hint, then the anchor's name; a click jumps there.</summary>
        private static Control BuildAnchorButton(AnchorButton anchor, INameScope _)
        {
            var button = new Button
            {
                Classes = { "anchorRow" },
                [!Button.CommandProperty] = new Binding("DataContext.JumpToCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
                },
                CommandParameter = anchor,
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    Children =
                    {
                        new TextBlock { Text = anchor.Key, Classes = { "keySign" }, MinWidth = 12 },
                        new TextBlock { Text = anchor.Name, TextTrimming = TextTrimming.CharacterEllipsis },
                    }
                },
            };
            Services.KeyHints.SetKeys(button, anchor.Key);
            button.BindClass("current", new Binding(nameof(PlaceButton.IsCurrent)), null!);
            return button;
        }
    }
}
