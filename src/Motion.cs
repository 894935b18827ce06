/*
 * Runs short WPF animations on dialogs, buttons, checkboxes, list markers, a progress bar and a
 * sheet view. Most effects use one helper, From, which starts a property at an offset value and
 * eases it back to the property's base value, so a stopped or skipped effect leaves the element in
 * its normal state. Every entry point checks Enabled first. Each transform is installed through
 * SetTransform, which tags the element with the Owned flag, so Settle can later strip only tagged
 * elements when Watch sees animations switched off. The loading bar is never tagged: Watch
 * restarts or stops its pulse through Loading instead.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

// Shared motion primitives. Every hook routes through Motion.Enabled.
internal static class Motion
{
    /// <summary>
    /// Setting this to true turns off every effect, whatever the system settings say.
    /// </summary>
    internal static bool Quiet;

    // Only elements that carry this flag are settled.
    private static readonly DependencyProperty Owned =
        DependencyProperty.RegisterAttached("MotionOwned", typeof(bool), typeof(Motion),
            new PropertyMetadata(false));
    /// <summary>
    /// Set once per window by Watch. It is never cleared, so a window is subscribed at most once in
    /// its lifetime.
    /// </summary>
    private static readonly DependencyProperty Watching =
        DependencyProperty.RegisterAttached("MotionWatching", typeof(bool), typeof(Motion),
            new PropertyMetadata(false));

    /// <summary>
    /// Read on every call rather than cached, so a change to the system settings or to Quiet takes
    /// effect on the next animation.
    /// </summary>
    internal static bool Enabled
    {
        get { return !Quiet && SystemParameters.ClientAreaAnimation && !SystemParameters.HighContrast; }
    }

    /// <summary>
    /// Every transform this class installs goes through here, so Settle can find it later by the
    /// flag.
    /// </summary>
    private static void SetTransform(UIElement target, Transform motion)
    {
        target.SetValue(Owned, true);
        target.RenderTransform = motion;
    }

    // Clears only values this class created.
    internal static void Settle(DependencyObject root)
    {
        if (root == null) return;
        UIElement el = root as UIElement;
        // Untagged elements are left alone, so transforms and opacity set by other code survive a
        // settle.
        if (el != null && (bool)el.GetValue(Owned))
        {
            el.BeginAnimation(UIElement.OpacityProperty, null);
            // Replacing the transform also drops any animation still running on the old transform
            // object.
            el.RenderTransform = Transform.Identity;
            el.ClearValue(Owned);
        }
        // Recurses over the whole visual subtree, so one call on a window's content covers every
        // nested control.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            Settle(VisualTreeHelper.GetChild(root, i));
    }

    // One watcher per window.
    public static void Watch(Window window, ProgressBar work = null)
    {
        // A repeat call returns early, so a second call's progress bar argument is ignored.
        if ((bool)window.GetValue(Watching)) return;
        window.SetValue(Watching, true);
        PropertyChangedEventHandler change = delegate(object o, PropertyChangedEventArgs e)
        {
            // An empty or null property name means all static properties changed, so that case
            // also gets through the filter.
            if (e.PropertyName != "ClientAreaAnimation" && e.PropertyName != "HighContrast"
                    && !string.IsNullOrEmpty(e.PropertyName)) return;
            // Content that is not a UIElement becomes null here, and Settle returns at once.
            if (!Enabled && window.Content != null) Settle(window.Content as UIElement);
            // Runs whether animations were just turned on or off: Loading either restarts the
            // pulse or resets the bar.
            if (work != null) Motion.Loading(work);
        };
        SystemParameters.StaticPropertyChanged += change;
        // Unsubscribing matters because SystemParameters holds the handler statically and would
        // otherwise keep the window alive.
        window.Closed += delegate
        {
            SystemParameters.StaticPropertyChanged -= change;
            if (work != null)
            {
                work.Visibility = Visibility.Collapsed;
                // Because the bar is now collapsed, Loading only stops the pulse and resets the
                // transform.
                Motion.Loading(work);
            }
        };
    }

    public static void Loading(ProgressBar bar)
    {
        // Stop the previous pulse before deciding whether to start a new one.
        ScaleTransform stale = bar.RenderTransform as ScaleTransform;
        if (stale != null) stale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        // A hidden or collapsed bar gets no pulse. This check must be repeated after any
        // visibility change, as the Closed handler does.
        if (!Enabled || bar.Visibility != Visibility.Visible)
        {
            bar.RenderTransform = Transform.Identity;
            return;
        }
        ScaleTransform progress = new ScaleTransform();
        bar.RenderTransformOrigin = new Point(0.5, 0.5);
        bar.RenderTransform = progress;
        // The width swings from 18% to full and back, 850 ms each way, so one full cycle takes 1.7
        // s.
        progress.BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(0.18, 1.0, TimeSpan.FromMilliseconds(850))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
              EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
    }

    /// <summary>
    /// Produces an animation that starts at value, and FillBehavior.Stop returns the property to
    /// its base value at the end.
    /// </summary>
    private static AnimationTimeline From(double value, int duration, int delay = 0, double finish = 0)
    {
        CubicEase ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        if (delay > 0)
        {
            // With a delay, the value is held for delay ms and then eased to finish. For example,
            // delay 60 and duration 180 hold until 60 ms and arrive at 240 ms. Without a delay,
            // finish is unused and the animation ends at the base value.
            DoubleAnimationUsingKeyFrames held = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
            held.KeyFrames.Add(new LinearDoubleKeyFrame(value, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            held.KeyFrames.Add(new LinearDoubleKeyFrame(value, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delay))));
            held.KeyFrames.Add(new EasingDoubleKeyFrame(finish,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delay + duration)), ease));
            return held;
        }
        return new DoubleAnimation
        {
            From = value,
            Duration = TimeSpan.FromMilliseconds(duration),
            EasingFunction = ease,
            FillBehavior = FillBehavior.Stop
        };
    }

    // The target slides in from an offset while fading in.
    public static void Reveal(UIElement target, double x, double y, int duration, int delay = 0)
    {
        if (!Enabled || target == null) return;
        TranslateTransform motion = new TranslateTransform();
        SetTransform(target, motion);
        // A zero offset adds no animation, since starting from 0 on a new transform would not move
        // anything.
        if (x != 0) motion.BeginAnimation(TranslateTransform.XProperty, From(x, duration, delay));
        if (y != 0) motion.BeginAnimation(TranslateTransform.YProperty, From(y, duration, delay));
        // Passing 1 as finish keeps the delayed path ending fully opaque. The fade starts at 42%
        // opacity.
        target.BeginAnimation(UIElement.OpacityProperty, From(0.42, duration, delay, 1));
    }

    public static void Modal(Window dialog)
    {
        // Watch is called before the Enabled check, so a dialog opened with animations off is
        // still settled if they change later.
        Watch(dialog, null);
        DockPanel panel = dialog.Content as DockPanel;
        if (panel == null || !Enabled) return;
        for (int i = 0; i < panel.Children.Count; i++)
            Reveal(panel.Children[i], 0, i == 0 ? 4 : 8, 180, Math.Min(72, 20 * i));
    }

    public static void Focus(Border line, bool active)
    {
        // The previous opacity is captured first, because the next line changes the base value
        // that the fade eases toward.
        double rest = line.Opacity;
        line.Opacity = active ? 1 : 0;
        // The final opacity is applied even when animations are off, so the line's state never
        // depends on motion.
        if (!Enabled) return;
        if (active)
        {
            ScaleTransform scale = new ScaleTransform();
            SetTransform(line, scale);
            // Only activation stretches the line: it grows from 10% width to full width in 215 ms.
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, From(0.1, 215));
        }
        line.BeginAnimation(UIElement.OpacityProperty, From(rest, 145));
    }

    public static void Caption(Button button)
    {
        if (!Enabled || button.Template == null) return;
        // If the template has no element named "caption", the cast yields null and Reveal does
        // nothing.
        Reveal(button.Template.FindName("caption", button) as UIElement, 0, 3, 155);
    }

    // Only the selection marker changes its own coordinates. The list, scrollbar,
    // and stretched container remain at the static arrangement bounds.
    public static void PageIndicator(ListBox pages, int before, int after)
    {
        // A negative before means there was no previous selection, so the marker just appears.
        if (!Enabled || before < 0 || before == after) return;
        ListBoxItem to = pages.ItemContainerGenerator.ContainerFromIndex(after) as ListBoxItem;
        // The template must already be applied and have visuals, or FindName on it cannot find the
        // marker.
        if (to == null || to.Template == null || VisualTreeHelper.GetChildrenCount(to) == 0) return;
        Border marker = to.Template.FindName("marker", to) as Border;
        if (marker == null) return;
        ListBoxItem from = pages.ItemContainerGenerator.ContainerFromIndex(before) as ListBoxItem;
        // The old item's origin is measured in the new item's coordinates. For example, with 20 px
        // rows moving from row 1 to row 3, this gives -40, so the marker starts two rows up and
        // slides down. An unrealized or unarranged item falls back to 9 px toward the old side.
        double delta = from != null && from.IsArrangeValid && to.IsArrangeValid
            ? from.TranslatePoint(new Point(), to).Y
            : Math.Sign(before - after) * 9;
        TranslateTransform motion = new TranslateTransform();
        SetTransform(marker, motion);
        motion.BeginAnimation(TranslateTransform.YProperty, From(delta, 200));
    }

    public static void ScaleSheet(SheetView sheet, double factor)
    {
        if (!Enabled || sheet.Plan == null) return;
        ScaleTransform current = sheet.RenderTransform as ScaleTransform;
        // ScaleX reads the live animated value, so an interrupted zoom continues from where it is.
        // For example, 1.3 × 1.2 = 1.56 is clamped to 1.38. A first zoom is not clamped.
        if (current != null) factor = Math.Max(0.72, Math.Min(1.38, factor * current.ScaleX));
        ScaleTransform size = new ScaleTransform();
        sheet.RenderTransformOrigin = new Point(0.5, 0.5);
        SetTransform(sheet, size);
        // The sheet starts at factor and eases back to its natural size. One timeline drives both
        // axes so they stay equal.
        AnimationTimeline anim = From(factor, 155);
        size.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        size.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
    }

    public static void TurnSheet(SheetView sheet, ScrollViewer viewport, int turn, double factor)
    {
        if (!Enabled || double.IsNaN(factor)) return;
        // A sheet larger than the viewport gets only a short slide-in and no turn.
        if (sheet.Width > viewport.ActualWidth || sheet.Height > viewport.ActualHeight)
        {
            Reveal(sheet, 0, 6, 150);
            return;
        }
        double total = turn;
        TransformGroup current = sheet.RenderTransform as TransformGroup;
        // Only a scale-then-rotate group, which this method installs itself, is treated as an
        // interrupted turn to continue from.
        if (current != null && current.Children.Count == 2
            && current.Children[0] is ScaleTransform && current.Children[1] is RotateTransform)
        {
            // IEEERemainder folds the angle into the range -180 to 180. For example, 90 plus a
            // live 120 gives 210, which becomes -150.
            total = Math.IEEERemainder(total + ((RotateTransform)current.Children[1]).Angle, 360);
            factor *= ((ScaleTransform)current.Children[0]).ScaleX;
        }
        ScaleTransform size = new ScaleTransform();
        RotateTransform spin = new RotateTransform();
        TransformGroup motion = new TransformGroup { Children = { size, spin } };
        sheet.RenderTransformOrigin = new Point(0.5, 0.5);
        SetTransform(sheet, motion);
        // Sample the scale that keeps the turning sheet inside the viewport.
        DoubleAnimationUsingKeyFrames grow = new DoubleAnimationUsingKeyFrames
        {
            FillBehavior = FillBehavior.Stop
        };
        for (int i = 0; i <= 24; i++)
        {
            double p = i / 24.0;
            // (1 - p)³ is the fraction left of a cubic ease-out, the same curve the spin uses, so
            // each sample matches the angle the sheet has at that moment.
            double held = Math.Pow(1 - p, 3);
            double angle = total * held * Math.PI / 180;
            double cos = Math.Abs(Math.Cos(angle)), sine = Math.Abs(Math.Sin(angle));
            double turnedWidth = (sheet.Width - 18) * cos + (sheet.Height - 14) * sine;
            double turnedHeight = (sheet.Height - 14) * cos + (sheet.Width - 18) * sine;
            // Uses the rotated bounding box of the sheet less its margins. For example, with a
            // 400×300 sheet body, a 400×300 viewport area and an angle of 90°, fit is min(400/300,
            // 300/400) = 0.75.
            double fit = Math.Min((viewport.ActualWidth - 6) / turnedWidth,
                (viewport.ActualHeight - 6) / turnedHeight);
            // At p = 1 the angle is 0, and the size check above ensures fit ≥ 1, so the last key
            // frame is 1 and matches the base scale when the animation stops.
            double scale = Math.Min(1 + (factor - 1) * held, fit);
            grow.KeyFrames.Add(new LinearDoubleKeyFrame(scale,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(p * 320))));
        }
        size.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        size.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        spin.BeginAnimation(RotateTransform.AngleProperty, From(total, 320));
    }

    // The check pops in, then the text slides in.
    public static void Confirm(Path check, TextBlock text)
    {
        if (!Enabled) return;
        // The check grows from 55% size while fading in from 20%. The text then slides 5 px from
        // the right after a 30 ms delay.
        Pop(check, 0.55, 0.55, 210);
        check.BeginAnimation(UIElement.OpacityProperty, From(0.2, 160));
        Reveal(text, 5, 0, 180, 30);
    }

    private static void Pop(UIElement target, double x, double y, int duration)
    {
        if (!Enabled || target == null) return;
        ScaleTransform size = new ScaleTransform();
        target.RenderTransformOrigin = new Point(0.5, 0.5);
        SetTransform(target, size);
        size.BeginAnimation(ScaleTransform.ScaleXProperty, From(x, duration));
        size.BeginAnimation(ScaleTransform.ScaleYProperty, From(y, duration));
    }

    private static void Press(Button button)
    {
        if (!Enabled || !button.IsEnabled || button.Template == null) return;
        Border body = button.Template.FindName("body", button) as Border;
        // The body narrows by about 3 px, at most 5%. For example, a 200 px button scales to 0.985
        // and a 40 px button to 0.95. Height drops to 94.5%.
        Pop(body, 1.0 - Math.Min(0.05, 3.0 / Math.Max(1.0, button.ActualWidth)), 0.945, 150);
    }

    public static void Buttons(Window window)
    {
        // The new style is based on the window's current implicit button style, so existing
        // setters still apply.
        Style buttons = new Style(typeof(Button), (Style)window.Resources[typeof(Button)]);
        buttons.Setters.Add(new EventSetter(Mouse.MouseEnterEvent,
            (MouseEventHandler)delegate(object sender, MouseEventArgs e)
            {
                Button button = (Button)sender;
                if (!Enabled || !button.IsEnabled) return;
                // Tagged so that Settle cancels the hover fade if animations are turned off.
                button.SetValue(Owned, true);
                button.BeginAnimation(UIElement.OpacityProperty, From(0.81, 150));
            }));
        buttons.Setters.Add(new EventSetter(Mouse.PreviewMouseDownEvent,
            (MouseButtonEventHandler)delegate(object sender, MouseButtonEventArgs e)
            {
                if (e.ChangedButton == MouseButton.Left) Press((Button)sender);
            }));
        buttons.Setters.Add(new EventSetter(Keyboard.PreviewKeyDownEvent,
            (KeyEventHandler)delegate(object sender, KeyEventArgs e)
            {
                // A held key fires only one press, not one per auto-repeat.
                if (e.IsRepeat) return;
                if (e.Key != Key.Space && e.Key != Key.Return) return;
                Press((Button)sender);
            }));
        window.Resources[typeof(Button)] = buttons;

        Style check = new Style(typeof(CheckBox), (Style)window.Resources[typeof(CheckBox)]);
        check.Setters.Add(new EventSetter(Button.ClickEvent,
            (RoutedEventHandler)delegate(object sender, RoutedEventArgs e)
            {
                CheckBox box = (CheckBox)sender;
                // Checking nudges the box in from the left, and unchecking nudges it in from the
                // right.
                if (box.IsEnabled) Reveal(box, box.IsChecked == true ? -3 : 3, 0, 140);
            }));
        window.Resources[typeof(CheckBox)] = check;
    }
}
