/*
 * Renders the help article for whichever topic the view model has selected, rebuilding the Body
 * panel in code rather than through templates. OnDataContextChanged tracks the current
 * HelpViewModel and re-renders whenever its Selected property changes. Render clears the panel and
 * adds a title, then the version card for the "about" topic, then one control per block from Make.
 * Topic links call back into the view model, which changes Selected and so triggers another
 * Render.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Lyra.App.Controls;
using Lyra.App.Services;
using Lyra.App.ViewModels;
using Lyra.Core.Help;

namespace Lyra.App.Views;

public partial class HelpView : UserControl
{
	/// <summary>
	/// Kept so the PropertyChanged handler can be detached from the same instance it was attached
	/// to.
	/// </summary>
	private HelpViewModel? _vm;

	public HelpView() => InitializeComponent();

	protected override void OnDataContextChanged(System.EventArgs e)
	{
		base.OnDataContextChanged(e);
		// Detaching first stops a replaced view model from still re-rendering this view.
		if (_vm != null) _vm.PropertyChanged -= OnVmChanged;
		_vm = DataContext as HelpViewModel;
		if (_vm != null) _vm.PropertyChanged += OnVmChanged;
		// Also runs when the new DataContext is null or not a HelpViewModel, so the article is
		// cleared instead of showing stale content.
		Render();
	}

	private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		// Only a selection change rebuilds the article; filter edits leave it alone.
		if (e.PropertyName == nameof(HelpViewModel.Selected)) Render();
	}

	// Build the selected topic as a flat document: headings, reference rows,
	// paragraphs. No per-topic containers — this is help, not a settings page.
	private void Render()
	{
		// Clearing and resetting the scroll offset together makes each new topic start empty and
		// at the top.
		Body.Children.Clear();
		Article.Offset = default;

		HelpTopic? topic = _vm?.Selected;
		if (topic is null) return;

		Body.Children.Add(new TextBlock { Classes = { "h1" }, Text = topic.Title,
			Margin = new Thickness(0, 0, 0, 16) });

		// Version topic gets the current version as a card with the check
		// action, ahead of the annotated version history.
		if (topic.Id == "about") Body.Children.Add(VersionCard(_vm!));

		foreach (HelpBlock block in topic.Blocks)
			Body.Children.Add(Make(block));
	}

	private static Border VersionCard(HelpViewModel vm)
	{
		// The grid's DataContext is vm.Update, so CheckCommand and CheckResult resolve on that
		// object, not on the help view model.
		var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"),
			DataContext = vm.Update, RowDefinitions = new RowDefinitions("Auto,Auto") };
		row.Children.Add(new TextBlock { Classes = { "h1" }, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
			Text = Loc.F("about.version", vm.Version) });
		var btn = new Button { Classes = { "primary" }, Content = Loc.T("update.check"),
			VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
		btn.Bind(Button.CommandProperty, new Avalonia.Data.Binding("CheckCommand"));
		Grid.SetColumn(btn, 1);
		row.Children.Add(btn);
		var check = new TextBlock { Classes = { "quiet" }, Margin = new Thickness(0, 8, 0, 0),
			TextWrapping = Avalonia.Media.TextWrapping.Wrap };
		check.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("CheckResult"));
		// The result line stays hidden while CheckResult is null or empty, so row 1 takes no space
		// until a check reports something.
		check.Bind(Visual.IsVisibleProperty, new Avalonia.Data.Binding("CheckResult")
			{ Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty });
		Grid.SetRow(check, 1);
		Grid.SetColumnSpan(check, 2);
		row.Children.Add(check);
		return new Border { Classes = { "well" }, Padding = new Thickness(20, 16),
			Margin = new Thickness(0, 0, 0, 20), Child = row };
	}

	/// <summary>
	/// Unknown or plain kinds fall through to a wrapping paragraph.
	/// </summary>
	private Control Make(HelpBlock block) => block.Kind switch
	{
		HelpBlockKind.Heading => new TextBlock { Classes = { "h3" }, Text = block.Text },

		// Annotated history entries use a tight bullet column: a long
		// annotation is where the dot/text gap most visibly inflated.
		HelpBlockKind.Bullet => Bullet(block.Text),

		HelpBlockKind.Keys => KeyRow(block),

		HelpBlockKind.Code => new Border
		{
			Classes = { "code" },
			Child = new TextBlock { Text = block.Text },
		},

		HelpBlockKind.Link => new HyperlinkButton { Content = "↗ " + block.Text, NavigateUri = new System.Uri(block.Target) },

		HelpBlockKind.TopicLink => TopicLink(block),

		_ => new TextBlock { Classes = { "para" }, Text = block.Text },
	};

	// A history bullet: fixed marker column, text free to wrap beside it.
	private static Grid Bullet(string text)
	{
		// An 18-pixel marker column keeps wrapped lines aligned with the first line of text, not
		// under the dot.
		var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("18,*") };
		grid.Children.Add(new TextBlock { Classes = { "dot" }, Text = "•" });
		var body = new TextBlock
		{
			Classes = { "para" }, Text = text,
			Margin = new Avalonia.Thickness(0, 0, 0, 4),
		};
		Grid.SetColumn(body, 1);
		grid.Children.Add(body);
		return grid;
	}

	// The glyphs and the concept they name, side by side — the caps are the
	// key's visual, the right column is the one sentence that says what it
	// does. Fixed width keeps every row's text on one left edge.
	private static Grid KeyRow(HelpBlock block)
	{
		// A fixed 220-pixel key column puts every description on the same left edge, whatever the
		// key caps' width.
		var grid = new Grid { Classes = { "keyRow" }, ColumnDefinitions = new ColumnDefinitions("220,*") };
		grid.Children.Add(new KeyCaps { Keys = block.Keys, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left });
		var text = new TextBlock { Text = block.Text, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
		Grid.SetColumn(text, 1);
		grid.Children.Add(text);
		return grid;
	}

	private HyperlinkButton TopicLink(HelpBlock block)
	{
		var link = new HyperlinkButton { Content = "→ " + block.Text };
		// _vm is read when the link is clicked, so the current view model handles it, and nothing
		// happens if there is none.
		link.Click += (_, _) => _vm?.Open(block.Target);
		return link;
	}
}
