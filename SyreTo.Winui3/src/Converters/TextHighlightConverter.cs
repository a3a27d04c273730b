/*
 * Apart from passing text through, the converter does nothing with HighlightText.
 * CreateHighlightedInlines scans the text left to right and splits it into plain Runs and bold
 * black Spans. It makes one Span per case-insensitive, non-overlapping match, and the matched text
 * keeps its original casing.
 */
using Microsoft.UI.Xaml.Data;
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI;

namespace SyreTo.Winui3.Converters;

/// <summary>
/// Converter that passes string values through unchanged; other values yield null
/// </summary>
public class TextHighlightConverter : IValueConverter
{
    public string HighlightText { get; set; }

    public object Convert(object value, Type targetType, object parameter, string language)
    {
        var text = value as string;
        if (string.IsNullOrEmpty(text))
        {
            // Null, non-string and empty values all leave here, with null for non-strings.
            return text;
        }

        string searchText = HighlightText;
        
        // If no highlight text provided, return original
        if (string.IsNullOrEmpty(searchText))
        {
            // Both this path and the next return give the same string, so a set HighlightText
            // changes nothing.
            return text;
        }

        return text;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}

/// <summary>
/// Helper class to create a TextBlock with highlighted text
/// </summary>
public class HighlightedTextBlock
{
    public static List<Inline> CreateHighlightedInlines(string text, string highlightText)
    {
        var inlines = new List<Inline>();
        
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(highlightText))
        {
            // Null text becomes one empty Run, so the list always has at least one inline.
            inlines.Add(new Run { Text = text ?? string.Empty });
            return inlines;
        }

        int startIndex = 0;
        int index = text.IndexOf(highlightText, StringComparison.OrdinalIgnoreCase);
        
        while (index >= 0)
        {
            // Add text before match
            if (index > startIndex)
            {
                // This is the gap between the previous match's end and this match, and it is
                // skipped when matches touch.
                inlines.Add(new Run { Text = text.Substring(startIndex, index - startIndex) });
            }
            
            // Add highlighted text
            var highlightRun = new Run
            {
                Text = text.Substring(index, highlightText.Length),
                Foreground = new SolidColorBrush(Colors.Black),
                FontWeight = Microsoft.UI.Text.FontWeights.Bold
            };
            
            // The Span wraps the styled Run and repeats its brush and weight.
            var span = new Span
            {
                Foreground = new SolidColorBrush(Colors.Black),
                FontWeight = Microsoft.UI.Text.FontWeights.Bold
            };
            span.Inlines.Add(highlightRun);
            
            inlines.Add(span);
            
            startIndex = index + highlightText.Length;
            // Restarting past the whole match prevents overlaps: "aaa" with "aa" gives a bold "aa"
            // and then a plain "a".
            index = text.IndexOf(highlightText, startIndex, StringComparison.OrdinalIgnoreCase);
        }
        
        // Add remaining text
        if (startIndex < text.Length)
        {
            // For "abcab" with "ab" the list is Span "ab", Run "c", Span "ab", and no trailing Run
            // is added here.
            inlines.Add(new Run { Text = text.Substring(startIndex) });
        }
        
        return inlines;
    }
}
