/*
 * Restricts a WPF TextBox to an ID of digits only, no longer than a maximum digit count. Attach
 * caps the box length, turns off the input method, and hooks the box's events. Typed text is
 * checked per keystroke. Pasted text is stripped to digits and inserted by hand. TextChanged runs
 * last and re-filters whatever text reached the box some other way. Normalize and Filter do the
 * shared digit stripping and truncation.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Fenlavia.Desktop.Shared;

/// <summary>
/// 접속 ID 입력: 숫자만 허용.
/// </summary>
public static partial class SessionIdInput
{
    public const int DefaultMaxDigits = 6;

    /// <summary>
    /// Needs at least one character, so an empty string never matches.
    /// </summary>
    private static readonly Regex DigitOnly = new(@"^\d+$", RegexOptions.Compiled);

    public static void Attach(TextBox box, int maxDigits = DefaultMaxDigits)
    {
        box.MaxLength = maxDigits;
        InputMethod.SetIsInputMethodEnabled(box, false);
        // The handlers are anonymous and capture box and maxDigits, so they cannot be detached.
        // Calling Attach twice adds a second set.
        box.PreviewTextInput += (_, e) => OnPreviewTextInput(box, e, maxDigits);
        box.PreviewKeyDown += OnPreviewKeyDown;
        box.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
        box.GotFocus += OnGotFocus;
        DataObject.AddPastingHandler(box, (_, e) => OnPaste(box, e, maxDigits));
        box.TextChanged += (_, _) => OnTextChanged(box, maxDigits);
    }

    /// <summary>
    /// Null or empty input returns an empty string. For example, "12-34 5" becomes "12345".
    /// </summary>
    public static string Normalize(string? raw) =>
        string.IsNullOrEmpty(raw) ? "" : new string(raw.Where(char.IsDigit).ToArray());

    /// <summary>숫자만 남기고 maxDigits 자리까지 자른다.</summary>
    public static string Filter(string? raw, int maxDigits)
    {
        var digits = Normalize(raw);
        // For example, "1a2b3c4d5e6f7" with maxDigits 6 becomes "123456".
        return digits.Length > maxDigits ? digits[..maxDigits] : digits;
    }

    public static bool IsComplete(string digits, int maxDigits = DefaultMaxDigits) =>
        digits.Length == maxDigits && DigitOnly.IsMatch(digits);

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Space is stopped here because the PreviewTextInput check does not see it.
        if (e.Key == Key.Space)
            e.Handled = true;
    }

    private static void OnGotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox box)
            box.SelectAll();
    }

    private static void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A first click does not place the caret. Focusing triggers OnGotFocus, which selects the
        // whole ID for overwriting.
        if (sender is TextBox box && !box.IsKeyboardFocusWithin)
        {
            e.Handled = true;
            box.Focus();
        }
    }

    private static void OnPreviewTextInput(TextBox box, TextCompositionEventArgs e, int maxDigits)
    {
        if (!DigitOnly.IsMatch(e.Text))
        {
            e.Handled = true;
            return;
        }

        var selectionLength = box.SelectionLength;
        // With text "12345", two characters selected and "7" typed, the length is 5-2+1=4 and the
        // input is allowed. With six digits and nothing selected, it is 7 and the input is
        // rejected.
        var nextLength = box.Text.Length - selectionLength + e.Text.Length;
        if (nextLength > maxDigits)
            e.Handled = true;
    }

    private static void OnPaste(TextBox box, DataObjectPastingEventArgs e, int maxDigits)
    {
        if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText))
        {
            e.CancelCommand();
            return;
        }

        var raw = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string ?? "";
        var filtered = Filter(raw, maxDigits);
        if (filtered.Length == 0)
        {
            e.CancelCommand();
            return;
        }

        // The default paste is always cancelled, so even valid text goes through ReplaceSelection.
        e.CancelCommand();
        ReplaceSelection(box, filtered, maxDigits);
    }

    private static void OnTextChanged(TextBox box, int maxDigits)
    {
        // Setting Text below raises TextChanged again, but that second pass finds the text already
        // filtered and returns, so there is no loop.
        var filtered = Filter(box.Text, maxDigits);
        if (filtered == box.Text)
            return;

        var caret = box.CaretIndex;
        box.Text = filtered;
        box.CaretIndex = System.Math.Min(caret, filtered.Length);
    }

    private static void ReplaceSelection(TextBox box, string insert, int maxDigits)
    {
        var start = box.SelectionStart;
        var selectionLength = box.SelectionLength;
        // Text "1234" with start 1, length 2 and insert "99" gives head "14" and combined "1994",
        // with the caret at 3. Overlong results lose their tail digits.
        var head = box.Text.Remove(start, selectionLength);
        var combined = head.Insert(start, insert);
        var filtered = Filter(combined, maxDigits);
        box.Text = filtered;
        box.CaretIndex = System.Math.Min(start + insert.Length, filtered.Length);
    }
}
