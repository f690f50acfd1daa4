/*
 * A RichTextBox whose content is loaded from an RTF resource named by the bindable Source
 * property. Setting Source runs OnSourceChanged, which opens the URI through
 * Application.GetResourceStream and loads the stream as RTF into the document. Setting Source to
 * null leaves the current content in place.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Resources;

namespace PrtblBuilder
{
    public sealed class BindableRichTextBox : RichTextBox
    {
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register("Source", typeof(Uri), typeof(BindableRichTextBox), new PropertyMetadata(OnSourceChanged));

        public Uri Source
        {
            get { return (Uri)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        private static void OnSourceChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            BindableRichTextBox box = obj as BindableRichTextBox;
            if (box != null) {
                if (box.Source != null) {
                    StreamResourceInfo value = Application.GetResourceStream(box.Source);
                    if (value != null) {
                        // The range spans the whole document, so Load replaces the existing
                        // content instead of inserting into it.
                        TextRange range = new TextRange(box.Document.ContentStart, box.Document.ContentEnd);
                        // The using block disposes the resource stream once the load has finished.
                        using (value.Stream) range.Load(value.Stream, DataFormats.Rtf);
                    }
                }
            }
        }
    }
}
