/*
 * Builds the one control tree used for every NoteRow of the notes list. It is a Panel holding four
 * parts: a separator rule, a header (tag, stamp and title), a bulleted line, and a closing spacer.
 * Each part's visibility is bound to one of the row's flags. NoteRow's factories set exactly one
 * of those flags, so each row shows just one part. The bindings name NoteRow's properties as
 * strings, so renaming a property there breaks its binding here without a compile error.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using SelroNor.ViewModels;
using Valvalix.Patch;

namespace SelroNor.Views
{
    public partial class MainWindow : Window, IUiHost
    {
        /// <summary>
        /// Each call returns a fresh tree. The only things it shares with other rows are resources
        /// found by key, such as "FaintBrush".
        /// </summary>
        private static Control BuildNoteTemplate()
        {
            // A Panel lays its children over one another. Hidden children take no space, so the
            // row takes the size of the one visible part.
            var root = new Panel();

            // Separator rule between entries
            var separator = new Border { Height = 15 };
            // The gap row is 15 high, with its 1-pixel rule centred vertically inside it.
            separator.Bind(Visual.IsVisibleProperty, new Binding("ShowSeparator"));
            var rule = new Border
            {
                Height = 1,
                Margin = new Thickness(9, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The brush comes from a resource observable. It resolves once the rule is in the tree
            // and follows later changes to "FaintBrush".
            rule.Bind(Border.BackgroundProperty, rule.GetResourceObservable("FaintBrush"));
            separator.Child = rule;
            root.Children.Add(separator);

            // Header entry: tag, stamp and title
            var header = new Border { Padding = new Thickness(9, 9, 4, 4) };
            header.Bind(Visual.IsVisibleProperty, new Binding("IsHeader"));
            header.Classes.Add("note");
            // "claimed" is on while IsClaimed is true, which holds for the head of a release newer
            // than the installed one.
            header.BindClass("claimed", new Binding("IsClaimed"), null);

            var headerStack = new StackPanel();
            // The tag column is as wide as the tag. The stamp fills the rest of the row and is
            // right-aligned.
            var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

            var tag = new Border();
            tag.Classes.Add("tag");
            var tagText = new TextBlock();
            tagText.Bind(TextBlock.TextProperty, new Binding("Tag"));
            tag.Child = tagText;
            headerGrid.Children.Add(tag);

            var stamp = new TextBlock
            {
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(stamp, 1);
            stamp.Classes.Add("mono");
            stamp.Classes.Add("muted");
            stamp.Bind(TextBlock.TextProperty, new Binding("Stamp"));
            headerGrid.Children.Add(stamp);

            headerStack.Children.Add(headerGrid);

            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 16.5,
                Margin = new Thickness(0, 7, 0, 1)
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.Classes.Add("bone");
            headerStack.Children.Add(title);

            header.Child = headerStack;
            root.Children.Add(header);

            // Bulleted line
            var bullet = new Border { Padding = new Thickness(9, 3, 4, 3) };
            bullet.Bind(Visual.IsVisibleProperty, new Binding("IsBullet"));
            bullet.Classes.Add("note");
            bullet.BindClass("claimed", new Binding("IsClaimed"), null);

            // A fixed 19-wide column holds the dash, so wrapped lines of the text stay indented
            // under the first.
            var bulletGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("19,*") };

            // The dash uses the same font size and 19 line height as the text, and is top-aligned,
            // so it sits on the text's first line.
            var dash = new TextBlock
            {
                Text = "–",
                FontSize = 14,
                LineHeight = 19,
                VerticalAlignment = VerticalAlignment.Top
            };
            dash.Classes.Add("muted");
            bulletGrid.Children.Add(dash);

            var bulletText = new TextBlock
            {
                FontSize = 14,
                LineHeight = 19,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(bulletText, 1);
            bulletText.Bind(TextBlock.TextProperty, new Binding("Text"));
            bulletText.Classes.Add("dim");
            bulletGrid.Children.Add(bulletText);

            bullet.Child = bulletGrid;
            root.Children.Add(bullet);

            // Closing spacer
            var spacer = new Border { Height = 6 };
            spacer.Bind(Visual.IsVisibleProperty, new Binding("IsSpacer"));
            spacer.Classes.Add("note");
            // Set without a binding: the spacer shows only for Foot rows, and Foot always sets
            // IsClaimed.
            spacer.Classes.Add("claimed");
            root.Children.Add(spacer);

            return root;
        }
    }
}
