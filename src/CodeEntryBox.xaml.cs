/*
 * Renders a code as a row of one-character TextBoxes built in code and keeps them in step with the
 * two-way Code dependency property. Typing, Backspace/Delete and paste are intercepted per cell,
 * written straight into the cell text, and then UpdateCode joins every cell into Code. A Code
 * change from outside flows the other way through OnCodeChanged into DistributeToCells. The
 * _updating flag breaks that loop. BuildCells reads the "Cell" style and the Cells panel, so it
 * has to run after InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace Causeway;

/// <summary>
/// Code entry as a row of single-character boxes: exactly <see cref="Length"/> boxes (six by
/// default). Focus auto-advances on input; Backspace clears then steps back; ← / → move between
/// boxes; paste fills from the box pasted into and keeps only letters/digits. Input is uppercased.
/// Bind the <see cref="Code"/> dependency property two-way.
/// </summary>
public partial class CodeEntryBox
{
    public static readonly DependencyProperty CodeProperty =
        DependencyProperty.Register(nameof(Code), typeof(string), typeof(CodeEntryBox),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnCodeChanged));

    private readonly List<TextBox> _cells = new();
    /// <summary>
    /// True while the control itself writes Code or the cell texts, so OnCodeChanged does not
    /// spread the joined value back over the cells it came from.
    /// </summary>
    private bool _updating;
    private int _length = 6;

    public CodeEntryBox()
    {
        InitializeComponent();
        BuildCells();
    }

    /// <summary>Number of boxes; defaults to six.</summary>
    public int Length
    {
        get => _length;
        set
        {
            // Zero, negative or unchanged lengths are ignored. A rebuild throws away the old cells
            // but refills the new ones from the current Code.
            if (value <= 0 || value == _length) return;
            _length = value;
            BuildCells();
        }
    }

    public string Code
    {
        get => (string)GetValue(CodeProperty);
        set => SetValue(CodeProperty, value);
    }

    private static void OnCodeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (CodeEntryBox)d;
        if (box._updating) return;
        box.DistributeToCells((string)(e.NewValue ?? ""));
    }

    private void BuildCells()
    {
        var style = (Style)Resources["Cell"];
        Cells.Children.Clear();
        _cells.Clear();
        for (var i = 0; i < _length; i++)
        {
            // Tag holds the cell's index, which the key, paste and MoveNext handlers read for
            // navigation.
            var tb = new TextBox { Style = style, Tag = i };
            tb.PreviewTextInput += Cell_PreviewTextInput; // swallow every insertion → we own the chars
            tb.PreviewKeyDown += Cell_PreviewKeyDown;
            DataObject.AddPastingHandler(tb, Cell_Paste);
            _cells.Add(tb);
            Cells.Children.Add(tb);
        }
        DistributeToCells(Code ?? "");
    }

    private void Cell_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        var tb = (TextBox)sender;
        // Empty text gives '\0', which the letter-or-digit check rejects. A composition of "ab"
        // keeps only 'B'.
        var ch = e.Text.LastOrDefault(); // one box = one char → keep only the last typed char
        if (!char.IsLetterOrDigit(ch))
        {
            e.Handled = true;
            return;
        }

        // Setting Text and marking the event handled replaces the cell's content instead of
        // letting the TextBox insert next to it.
        tb.Text = char.ToUpperInvariant(ch).ToString();
        e.Handled = true;
        MoveNext(tb);
        UpdateCode();
    }

    private void Cell_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        var tb = (TextBox)sender;
        var idx = (int)(tb.Tag ?? 0);
        switch (e.Key)
        {
            case System.Windows.Input.Key.Back:
                // Backspace in an empty cell clears the previous cell and moves there; in a filled
                // cell it only clears that cell and stays put.
                if (tb.Text.Length == 0 && idx > 0)
                {
                    _cells[idx - 1].Text = "";
                    FocusCell(idx - 1);
                }
                else tb.Text = "";
                e.Handled = true;
                UpdateCode();
                break;
            case System.Windows.Input.Key.Delete:
                tb.Text = "";
                e.Handled = true;
                UpdateCode();
                break;
            case System.Windows.Input.Key.Left:
                if (idx > 0) FocusCell(idx - 1);
                e.Handled = true;
                break;
            case System.Windows.Input.Key.Right:
                if (idx < _cells.Count - 1) FocusCell(idx + 1);
                e.Handled = true;
                break;
        }
    }

    private void Cell_Paste(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.DataObject.GetDataPresent(System.Windows.DataFormats.Text))
        {
            e.CancelCommand();
            return;
        }
        var raw = e.DataObject.GetData(System.Windows.DataFormats.Text) as string ?? "";
        // For example, pasting "ab-12 3" into cell 4 of six yields "AB123". Cells 4 and 5 get A
        // and B, the rest is dropped, and focus goes to min(4+5, 5) = 5.
        var chars = new string(raw.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        var idx = (int)((TextBox)sender).Tag;
        for (var i = 0; i < chars.Length && idx + i < _cells.Count; i++)
            _cells[idx + i].Text = chars[i].ToString();
        FocusCell(Math.Min(idx + chars.Length, _cells.Count - 1));
        // Cancelling stops the TextBox from also inserting the raw clipboard text.
        e.CancelCommand();
        UpdateCode();
    }

    private void MoveNext(TextBox tb)
    {
        var idx = (int)(tb.Tag ?? 0);
        if (idx < _cells.Count - 1) FocusCell(idx + 1);
    }

    private void FocusCell(int index)
    {
        if (index < 0 || index >= _cells.Count) return;
        var cell = _cells[index];
        cell.Focus();
        cell.SelectAll();
    }

    private void UpdateCode()
    {
        _updating = true;
        // Empty cells add nothing, so gaps collapse: cells "A", "", "B" give Code "AB".
        Code = string.Concat(_cells.Select(c => c.Text));
        _updating = false;
    }

    private void DistributeToCells(string value)
    {
        if (_cells.Count == 0) return;
        _updating = true;
        var v = (value ?? "").ToUpperInvariant();
        for (var i = 0; i < _cells.Count; i++)
            _cells[i].Text = i < v.Length ? v[i].ToString() : "";
        _updating = false;
    }
}
