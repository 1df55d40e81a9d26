/*
 * Builds the per-row controls of the rebase workbench in code, as static factories that each
 * return a fresh control for a row. Every data property is bound by name through
 * ReflectionBinding, so paths such as "SelectedAction" or "IsConflicted" resolve against whatever
 * row object becomes the control's DataContext only at runtime. Localized text from TrExtension
 * goes through SetOrBind, which accepts either a binding or a plain value. The action combo box
 * reuses BuildLabelText as its item template. Two small helpers sit beside the templates: a drag
 * payload holding a row index, and a binder that forwards to the view model's compare command.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using MultiGitGui.App.Converters;
using MultiGitGui.App.ViewModels;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.Views;

public partial class RebaseWorkbenchView : UserControl
{
    /// <summary>
    /// Drag payload that identifies the dragged row only by its index.
    /// </summary>
    private sealed record RebaseRowDrag(int Index);

    private sealed class CompareInDiffToolBinder
    {
        /// <summary>
        /// Must be assigned before RunCompareInDiffTool is called; the null! initializer only
        /// silences the nullability warning, so an early call throws NullReferenceException.
        /// </summary>
        public RebaseWorkbenchViewModel model = null!;

        internal void RunCompareInDiffTool()
        {
            System.Windows.Input.ICommand command = model.CompareInDiffToolCommand;
            // Checking CanExecute first makes the call a no-op while the command is disabled,
            // instead of executing it in a state it rejects.
            if (command.CanExecute(null))
            {
                command.Execute(null);
            }
        }
    }

    private static class RowTemplates
    {
        public static Control BuildActionComboBox(IServiceProvider serviceProvider)
        {
            var combo = new ComboBox();
            combo.Classes.Add("compact");
            combo.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("ActionChoices"));
            combo.Bind(SelectingItemsControl.SelectedItemProperty, new ReflectionBinding("SelectedAction"));
            // When CanChangeAction is false the combo is disabled, and the tooltip bound below
            // shows DisabledReason to explain why.
            combo.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanChangeAction"));
            combo.Bind(ToolTip.TipProperty, new ReflectionBinding("DisabledReason"));
            SetOrBind(combo, AutomationProperties.NameProperty,
                new TrExtension("InteractiveRebaseAction").ProvideValue(serviceProvider));
            // The factory runs once per item in ActionChoices, giving each choice its own
            // TextBlock bound to that choice's Label, so choice objects need a Label property.
            combo.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildLabelText(serviceProvider));
            return combo;
        }

        public static Control BuildLabelText(IServiceProvider serviceProvider)
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));
            text.VerticalAlignment = VerticalAlignment.Center;
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            return text;
        }

        public static Control BuildWhenTimeText(IServiceProvider serviceProvider)
        {
            var text = new TextBlock
            {
                Margin = new Thickness(6, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The AbsoluteTime converter turns the raw When value into the displayed text.
            text.Bind(TextBlock.TextProperty, new ReflectionBinding("When") { Converter = AppConverters.AbsoluteTime });
            return text;
        }

        public static Control BuildSignedMarker(IServiceProvider serviceProvider)
        {
            var text = new TextBlock
            {
                Margin = new Thickness(6, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The text is always the localized "Yes"; the information is carried by visibility, so
            // an unsigned row shows an empty cell rather than "No".
            SetOrBind(text, TextBlock.TextProperty, new TrExtension("Yes").ProvideValue(serviceProvider));
            text.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsSigned"));
            return text;
        }

        public static Control BuildPublishedMarker(IServiceProvider serviceProvider)
        {
            var text = new TextBlock
            {
                Margin = new Thickness(6, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Same pattern as the signed marker, but visibility follows IsPublished.
            SetOrBind(text, TextBlock.TextProperty, new TrExtension("Yes").ProvideValue(serviceProvider));
            text.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsPublished"));
            return text;
        }

        public static Control BuildDisplayPathText(IServiceProvider serviceProvider)
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new ReflectionBinding("DisplayPath"));
            text.Margin = new Thickness(6, 0, 6, 0);
            text.VerticalAlignment = VerticalAlignment.Center;
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            text.Classes.Add("mono");
            // The "failure" class is added and removed as IsConflicted changes, on top of the
            // permanent "mono" class.
            text.BindClass("failure", new ReflectionBinding("IsConflicted"), null);
            return text;
        }

        /// <summary>
        /// A BindingBase is attached so the property keeps following its source; any other value,
        /// including null, is set once with SetValue.
        /// </summary>
        private static void SetOrBind(AvaloniaObject target, AvaloniaProperty property, object? value)
        {
            if (value is BindingBase binding)
            {
                target.Bind(property, binding);
            }
            else
            {
                target.SetValue(property, value);
            }
        }
    }
}
