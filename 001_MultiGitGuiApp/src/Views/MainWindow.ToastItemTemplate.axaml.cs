/*
 * Builds the visual tree for one toast notification in code and returns its outer Panel, with
 * every control bound by reflection to properties of whatever object is the data context (Message,
 * IsRunning, the counts, the commands). Build gets the owning MainWindow from the service
 * provider's root object, then uses it to hook pointer enter and exit handlers and to look up icon
 * themes and geometries in the window's resources. The helpers cover three kinds of value:
 * reflection bindings to the data context, resource observables for brushes, and localized strings
 * from TrExtension. The status flags IsRunning, IsSuccess, IsWarning and IsError drive both the
 * style classes on the shell and card and which status icon is shown.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using MultiGitGui.Ui.Controls;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.Views;

public partial class MainWindow : Window
{
    private partial class ToastItemTemplate
    {
        /// <summary>
        /// The provider must supply an IRootObjectProvider whose RootObject is a MainWindow. If the
        /// service is absent, the null-forgiving dereference throws a NullReferenceException. If
        /// the root is some other type, the cast throws an InvalidCastException.
        /// </summary>
        public static object Build(IServiceProvider serviceProvider)
        {
            var root = (MainWindow)((IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!).RootObject;

            // The right and bottom margin of 12 keeps space between neighbouring toasts.
            // ClipToBounds false keeps anything the children draw outside the panel's bounds
            // visible.
            var item = new Panel
            {
                ClipToBounds = false,
                Margin = new Thickness(0, 0, 12, 12),
            };
            item.Classes.Add("toastItem");
            // The handlers are attached to the outer panel, so they react to the pointer over the
            // toast as a whole rather than over a single child.
            item.PointerEntered += root.OnToastPointerEntered;
            item.PointerExited += root.OnToastPointerExited;

            // The shell never takes pointer input. It is added before the card, so it renders
            // beneath it.
            var shell = new ContinuousCornerBorder { IsHitTestVisible = false };
            shell.Classes.Add("toastShell");
            BindStatusClasses(shell);
            item.Children.Add(shell);

            var card = new BackdropBlurBorder();
            card.Classes.Add("toastCard");
            BindStatusClasses(card);
            card.ClipToBounds = false;
            item.Children.Add(card);

            var content = new Panel();
            card.Child = content;

            // The surface is the first child of content, so it sits under body and actions.
            // Because body is not hit-testable, clicks on the text fall through to this button. It
            // is also hidden whenever CanOpenSummary is false.
            var surface = new Button();
            surface.Classes.Add("toastSurface");
            BindTo(surface, Button.CommandProperty, "OpenDetailsCommand");
            BindTo(surface, Visual.IsVisibleProperty, "CanOpenSummary");
            SetLocalized(surface, ToolTip.TipProperty, "ToastViewDetails", serviceProvider);
            content.Children.Add(surface);

            var body = new Grid
            {
                IsHitTestVisible = false,
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                RowSpacing = 6,
            };
            content.Children.Add(body);

            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 10,
            };
            Grid.SetRow(header, 0);
            body.Children.Add(header);

            var iconSlot = new Grid
            {
                Width = 20,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(iconSlot, 0);
            // All five icons share the same 20×20 cell and each is shown only while its own flag
            // is true. If no flag is set, the slot is empty; if several are set, the icons
            // overlap. Warning and error use the same geometry and differ only in brush.
            iconSlot.Children.Add(CreateStatusIcon(root, "MggIconRefresh", "MggAccentBrush", "IsRunning"));
            iconSlot.Children.Add(CreateStatusIcon(root, "MggIconCheck", "MggAddedBrush", "IsSuccess"));
            iconSlot.Children.Add(CreateStatusIcon(root, "MggIconWarning", "MggModifiedBrush", "IsWarning"));
            iconSlot.Children.Add(CreateStatusIcon(root, "MggIconWarning", "MggRemovedBrush", "IsError"));
            iconSlot.Children.Add(CreateStatusIcon(root, "MggIconInfo", "MggAccentBrush", "IsInfo"));
            header.Children.Add(iconSlot);

            var title = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(title, 1);
            BindTo(title, TextBlock.TextProperty, "Message");
            title.Classes.Add("toastTitle");
            header.Children.Add(title);

            // The details row takes the star-sized middle row of body, between the header and the
            // progress row.
            var details = new StackPanel
            {
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetRow(details, 1);
            body.Children.Add(details);

            var detail = new TextBlock();
            BindTo(detail, TextBlock.TextProperty, "DisplayDetail");
            detail.Classes.Add("toastDetail");
            BindTo(detail, Visual.IsVisibleProperty, "ShowDetailRow");
            details.Children.Add(detail);

            var metrics = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
            };
            // Each metric hides itself through its own Has* flag, so only the non-empty counts
            // take space in the horizontal row.
            metrics.Children.Add(CreateMetric("HasSucceeded", "ToastCountSucceeded", "SucceededCount", "MggAddedBrush", serviceProvider));
            metrics.Children.Add(CreateMetric("HasFailed", "ToastCountFailed", "FailedCount", "MggRemovedBrush", serviceProvider));
            metrics.Children.Add(CreateMetric("HasSkipped", "ToastCountSkipped", "SkippedCount", "MggModifiedBrush", serviceProvider));
            details.Children.Add(metrics);

            var progressRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 10,
            };
            Grid.SetRow(progressRow, 2);
            BindTo(progressRow, Visual.IsVisibleProperty, "IsRunning");
            body.Children.Add(progressRow);

            // Minimum is fixed at 0 and Maximum follows Total. For example, Total 8 with Completed
            // 2 fills a quarter of the bar. When IsIndeterminate is true, the bar animates instead
            // of showing the ratio.
            var progress = new ProgressBar
            {
                Height = 6,
                Minimum = 0,
            };
            Grid.SetColumn(progress, 0);
            progress.Classes.Add("toastProgress");
            BindTo(progress, RangeBase.MaximumProperty, "Total");
            BindTo(progress, RangeBase.ValueProperty, "Completed");
            BindTo(progress, ProgressBar.IsIndeterminateProperty, "IsIndeterminate");
            BindTo(progress, Visual.IsVisibleProperty, "IsRunning");
            progressRow.Children.Add(progress);

            var percent = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(percent, 1);
            // PercentLabel is taken as ready-made text from the data context; it is not computed
            // from Total and Completed here.
            BindTo(percent, TextBlock.TextProperty, "PercentLabel");
            percent.Classes.Add("badge");
            percent.Classes.Add("mono");
            percent.Classes.Add("muted");
            progressRow.Children.Add(percent);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
            };
            // Actions is added last to content, so it renders above the surface button and
            // receives its own clicks. It is pinned to the top right over the body.
            content.Children.Add(actions);

            var cancel = new Button();
            cancel.Classes.Add("toastAction");
            cancel.Classes.Add("toastCancel");
            SetLocalized(cancel, ContentControl.ContentProperty, "CancelOperation", serviceProvider);
            BindTo(cancel, Button.CommandProperty, "CancelCommand");
            BindTo(cancel, Visual.IsVisibleProperty, "ShowCancel");
            actions.Children.Add(cancel);

            var dismiss = new Button();
            dismiss.Classes.Add("toastAction");
            dismiss.Classes.Add("toastDismiss");
            SetLocalized(dismiss, ToolTip.TipProperty, "ToastDismiss", serviceProvider);
            BindTo(dismiss, Button.CommandProperty, "DismissCommand");
            // The leading "!" negates the bound value, so dismiss shows only while IsRunning is
            // false. Cancel, by contrast, follows its own ShowCancel flag.
            BindTo(dismiss, Visual.IsVisibleProperty, "!IsRunning");
            dismiss.Content = CreateIcon(root, "MggIconClose", 12);
            actions.Children.Add(dismiss);

            return item;
        }

        private static void BindStatusClasses(StyledElement element)
        {
            // BindClass adds the named class while the bound value is true and removes it while
            // false. This lets styles switch the look of the shell and card by status.
            element.BindClass("running", new ReflectionBinding("IsRunning"), null);
            element.BindClass("success", new ReflectionBinding("IsSuccess"), null);
            element.BindClass("warning", new ReflectionBinding("IsWarning"), null);
            element.BindClass("error", new ReflectionBinding("IsError"), null);
        }

        /// <summary>
        /// Resources are looked up from the window. The "as" casts yield null when a key is missing
        /// or holds another type, which leaves the icon unthemed or without a shape instead of
        /// throwing.
        /// </summary>
        private static PathIcon CreateIcon(MainWindow root, string dataKey, double size)
            => new PathIcon
            {
                Theme = root.FindResource("MggIcon") as ControlTheme,
                Width = size,
                Height = size,
                Data = root.FindResource(dataKey) as Geometry,
            };

        /// <summary>
        /// The 18-pixel icon is centred inside the 20-pixel slot built in Build.
        /// </summary>
        private static PathIcon CreateStatusIcon(MainWindow root, string dataKey, string brushKey, string visibilityPath)
        {
            var icon = CreateIcon(root, dataKey, 18);
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;
            BindResource(icon, TemplatedControl.ForegroundProperty, brushKey);
            BindTo(icon, Visual.IsVisibleProperty, visibilityPath);
            return icon;
        }

        /// <summary>
        /// For example, with HasFailed true and FailedCount 3, the metric shows the localized
        /// failed label followed by 3 in the removed brush.
        /// </summary>
        private static StackPanel CreateMetric(string visibilityPath, string labelKey, string valuePath, string brushKey, IServiceProvider serviceProvider)
        {
            var metric = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
            };
            metric.Classes.Add("toastMetric");
            BindTo(metric, Visual.IsVisibleProperty, visibilityPath);

            var label = new TextBlock();
            SetLocalized(label, TextBlock.TextProperty, labelKey, serviceProvider);
            label.Classes.Add("toastMetricLabel");
            metric.Children.Add(label);

            var value = new TextBlock();
            BindTo(value, TextBlock.TextProperty, valuePath);
            value.Classes.Add("toastMetricValue");
            BindResource(value, TextBlock.ForegroundProperty, brushKey);
            metric.Children.Add(value);

            return metric;
        }

        /// <summary>
        /// ReflectionBinding resolves the path at run time against the target's DataContext, so a
        /// misspelled path is not caught when compiling.
        /// </summary>
        private static void BindTo(AvaloniaObject target, AvaloniaProperty property, string path)
            => target.Bind(property, new ReflectionBinding(path));

        /// <summary>
        /// The observable keeps the property in step with the resource, so the property updates if
        /// the resource is later replaced.
        /// </summary>
        private static void BindResource(Control target, AvaloniaProperty property, string key)
            => target.Bind(property, target.GetResourceObservable(key));

        private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
        {
            var value = new TrExtension(key).ProvideValue(serviceProvider);
            // When TrExtension yields a binding, it is bound so the property follows that binding.
            // Any other result is set once as a fixed value.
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
