/*
 * Restricts a TextBox to ASCII letters, digits, underscore, hyphen and period. It turns off the
 * IME, rejects typed or pasted text that fails the pattern, and strips anything that still gets in
 * whenever the text changes.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Fenlavia.Desktop.Shared;

/// <summary>아이디 입력: 영문·숫자·_ - . 만 허용 (IME 한글과 분리).</summary>
public static partial class AccountIdInput
{
    private static readonly Regex Allowed = new("^[a-zA-Z0-9_\\-\\.]+$", RegexOptions.Compiled);

    public static void Attach(TextBox box)
    {
        InputMethod.SetIsInputMethodEnabled(box, false);
        box.PreviewTextInput += OnPreviewTextInput;
        DataObject.AddPastingHandler(box, OnPaste);
        box.TextChanged += OnTextChanged;
    }

    public static bool IsValidCharText(string? text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        return Allowed.IsMatch(text);
    }

    private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Setting Handled drops the whole composition, so input containing one bad character is
        // rejected entirely rather than trimmed.
        e.Handled = !IsValidCharText(e.Text);
    }

    private static void OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        if (sender is not TextBox) return;
        if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText))
        {
            // Pastes without Unicode text are cancelled outright, and a partly valid paste is
            // cancelled whole rather than filtered.
            e.CancelCommand();
            return;
        }

        var pasted = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string ?? "";
        if (!IsValidCharText(pasted))
            e.CancelCommand();
    }

    /// <summary>IME 확정·한글 혼입 텍스트를 제거.</summary>
    private static void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox box) return;
        var filtered = Filter(box.Text);
        // Returning when nothing was removed ends the cycle, because the assignment below raises
        // TextChanged again.
        if (filtered == box.Text) return;

        var caret = box.CaretIndex;
        box.Text = filtered;
        // The caret is clamped to the shorter text: caret 5 in "ab한cd" becomes "abcd" of length 4,
        // so the caret moves to 4.
        box.CaretIndex = Math.Min(caret, filtered.Length);
    }

    /// <summary>허용 문자(영문·숫자·_ - .)만 남긴다.</summary>
    public static string Filter(string? text) =>
        string.IsNullOrEmpty(text) ? "" : new string(text.Where(c => IsValidCharText(c.ToString())).ToArray());
}
