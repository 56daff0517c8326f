using System;
using System.Reflection;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace MiteZo.UI.Behaviors;

/// <summary>
/// Allows mouse and keyboard text selection and copying on a read-only TextBlock —
/// a feature TextBlock deliberately omits. Internally attaches PresentationFramework's
/// TextEditor in read-only mode via reflection.
/// Attachment is deferred until the TextBlock is loaded, happens once per element,
/// and is skipped for TextBlocks inside a ButtonBase or Selector.
/// </summary>
public static class SelectableTextBlock
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled", typeof(bool), typeof(SelectableTextBlock),
            new PropertyMetadata(false, OnIsEnabledChanged));

    private static readonly object _attachedTag = new();

    // Per-element attachment flag.
    private static readonly DependencyProperty _attachedProperty =
        DependencyProperty.RegisterAttached(
            "_SAB_Attached", typeof(bool), typeof(SelectableTextBlock),
            new PropertyMetadata(false));

    /// <summary>Gets the IsEnabled flag.</summary>
    public static bool GetIsEnabled(DependencyObject o) =>
        (bool)o.GetValue(IsEnabledProperty);

    /// <summary>Sets the IsEnabled flag.</summary>
    public static void SetIsEnabled(DependencyObject o, bool value) =>
        o.SetValue(IsEnabledProperty, value);

    /// <summary>
    /// These members are non-public PresentationFramework internals. If one cannot be found, it
    /// stays null and Available turns the behavior off.
    /// </summary>
    private static readonly Type? EditorType = Type.GetType("System.Windows.Documents.TextEditor, PresentationFramework");
    private static readonly PropertyInfo? IsReadOnlyProp = EditorType?.GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly PropertyInfo? TextViewProp = EditorType?.GetProperty("TextView", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly MethodInfo? RegisterCommandHandlers = EditorType?.GetMethod("RegisterCommandHandlers", BindingFlags.Static | BindingFlags.NonPublic, null, new[] { typeof(Type), typeof(bool), typeof(bool), typeof(bool) }, null);
    private static readonly PropertyInfo? TextContainerProp = typeof(TextBlock).GetProperty("TextContainer", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly PropertyInfo? ContainerTextViewProp = Type.GetType("System.Windows.Documents.ITextContainer, PresentationFramework")?.GetProperty("TextView");

    /// <summary>
    /// The TextEditor command handlers are registered for the TextBlock class as a whole, so this
    /// happens once per process.
    /// </summary>
    private static bool _commandHandlersRegistered;

    // If any of the reflected PresentationFramework members is missing, the whole behavior
    // silently no-ops — labels remain read-only but lose selection.
    private static bool Available =>
        EditorType != null && IsReadOnlyProp != null && TextViewProp != null &&
        RegisterCommandHandlers != null && TextContainerProp != null && ContainerTextViewProp != null;

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only turning the flag on does anything. Setting it back to false does not detach an
        // editor that is already attached.
        if (d is not TextBlock tb || e.NewValue is not true || !Available) return;

        // An unloaded TextBlock may not have its container or view ready yet, so attachment waits
        // for Loaded.
        if (tb.IsLoaded)
            Attach(tb);
        else
            tb.Loaded += OnLoaded;
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        var tb = (TextBlock)sender;
        // Unhooks first so the handler runs only once, even if the element is loaded again.
        tb.Loaded -= OnLoaded;
        Attach(tb);
    }

    // Walks the visual (falling back to logical) parent chain looking for a
    // ButtonBase or Selector.
    private static bool IsInsideInteractiveControl(DependencyObject element)
    {
        // Elements that are not in the visual tree, or are past its root, continue through logical
        // parents.
        for (var p = VisualTreeHelper.GetParent(element) ?? LogicalTreeHelper.GetParent(element);
             p != null;
             p = VisualTreeHelper.GetParent(p) ?? LogicalTreeHelper.GetParent(p))
        {
            if (p is ButtonBase or Selector)
                return true;
        }
        return false;
    }

    private static void Attach(TextBlock textBlock)
    {
        // The flag is set only after a successful attach, so a failed attempt may be retried on a
        // later Loaded or enable.
        if ((bool)textBlock.GetValue(_attachedProperty)) return;

        // Never place a TextEditor inside a ButtonBase or Selector.
        if (IsInsideInteractiveControl(textBlock))
            return;

        try
        {
            if (!_commandHandlersRegistered)
            {
                RegisterCommandHandlers!.Invoke(null, new object[] { typeof(TextBlock), false, true, true });
                _commandHandlersRegistered = true;
            }

            // Focus is needed for keyboard selection and the copy shortcut to reach the editor.
            textBlock.Focusable = true;

            var container = TextContainerProp!.GetValue(textBlock);
            // A TextBlock without a text container gets no editor but stays focusable.
            if (container == null) return;

            var editor = Activator.CreateInstance(EditorType!,
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.CreateInstance,
                null, new object?[] { container, textBlock, false }, null);
            if (editor == null) return;

            IsReadOnlyProp!.SetValue(editor, true);
            // The editor uses the container's own TextView to hit-test and draw the selection.
            TextViewProp!.SetValue(editor, ContainerTextViewProp!.GetValue(container));
            textBlock.SetValue(_attachedProperty, true);
        }
        catch
        {
        }
    }
}
