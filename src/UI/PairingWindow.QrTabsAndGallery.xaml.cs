/*
 * Renders the pairing QR code, drives the status-dot and wave-bar animations, switches between
 * four tabs and builds the gallery of received images. The gallery re-reads
 * WinMediaVaultStore.Shared on each refresh and tracks selection in shared fields:
 * _selectedVaultIds, _lastClickedVaultId, _galleryCardVisuals and _lastGallerySignature.
 * RefreshGalleryList rebuilds cards only when a signature of language, copied item, marquee mode
 * and item ids changes; otherwise it only resyncs selection visuals. Each card's thumbnail turns
 * pointer gestures into a click, a double-click copy or a file drag, and clicks go through
 * HandleGalleryCardClick. The wave animation keeps a running flag so start and stop calls stay
 * balanced.
 */
using HiddenPadWin.Core;
using HiddenPadWin.Native;
using HiddenPadWin.Protocol;
using Microsoft.Win32;
using QRCoder;
using System.IO;
using System.Media;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using WpfApplication = System.Windows.Application;
using WpfColor = System.Windows.Media.Color;
using WpfBrushes = System.Windows.Media.Brushes;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace HiddenPadWin.UI;

public partial class PairingWindow : Window
{
    /// <summary>
    /// Encodes the payload with error-correction level M at 8 pixels per module, using the given
    /// dark and light RGB colours and no quiet zone, and returns PNG bytes.
    /// </summary>
    private void RenderQrBitmap(string payload)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        using var png = new PngByteQRCode(data);
        byte[] bytes = png.GetGraphic(8,
            new byte[] { 17, 17, 19 },
            new byte[] { 250, 250, 250 },
            false);

        // OnLoad caching makes EndInit decode the whole stream at once, so the using-scoped
        // MemoryStream can be disposed when the method returns. Freeze then makes the bitmap
        // read-only.
        var bmp = new System.Windows.Media.Imaging.BitmapImage();
        using var ms = new MemoryStream(bytes);
        bmp.BeginInit();
        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bmp.StreamSource = ms;
        bmp.EndInit();
        bmp.Freeze();

        QrImage.Source = bmp;
        // Each new code fades from 0.55 to full opacity over 220 ms, easing out, so a refreshed
        // code is visibly swapped in.
        QrImage.BeginAnimation(OpacityProperty, new DoubleAnimation(0.55, 1.0, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        });
    }

    /// <summary>
    /// Builds a storyboard that eases the status dot's opacity from 1.0 to 0.42 over 1.6 s and back
    /// again, repeating forever. The frame rate is capped at 12 to keep this idle animation cheap.
    /// The storyboard is only stored in _dotBreathStoryboard and is not begun here.
    /// </summary>
    private void StartDotBreathing() 
    { 
        _dotBreathStoryboard = new Storyboard { RepeatBehavior = RepeatBehavior.Forever, AutoReverse = true }; 
        Timeline.SetDesiredFrameRate(_dotBreathStoryboard, 12); 
        
        var anim = new DoubleAnimation(1.0, 0.42, TimeSpan.FromSeconds(1.6))
        {
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
        };
        
        Storyboard.SetTarget(anim, HeroStatusDot);
        Storyboard.SetTargetProperty(anim, new PropertyPath(OpacityProperty));
        _dotBreathStoryboard.Children.Add(anim); 
    }
    
    private void StartWaveAnimation()
    {
        // The wave runs only when the window is visible, active and not minimized, and the gamepad
        // service is not active. The _waveAnimating flag makes repeated calls no-ops until
        // StopWaveAnimation clears it.
        if (_waveAnimating || !IsVisible || !IsActive || WindowState == WindowState.Minimized || _runtime.GamepadService.IsActive) return; 
        _waveAnimating = true; 
        
        // The storyboard is built once and reused by later starts. The three bars use different
        // heights, durations and start delays so they move out of step. For example, bar 2 starts
        // 120 ms after bar 1 and shrinks from 16 to 6 over 360 ms.
        if (_waveStoryboard is null)
        {
            _waveStoryboard = new Storyboard { RepeatBehavior = RepeatBehavior.Forever, AutoReverse = true }; 
            Timeline.SetDesiredFrameRate(_waveStoryboard, 12); 
            AddBarAnim(_waveStoryboard, WaveBar1, from: 5,  to: 16, ms: 420, delayMs: 0); 
            AddBarAnim(_waveStoryboard, WaveBar2, from: 16, to: 6,  ms: 360, delayMs: 120); 
            AddBarAnim(_waveStoryboard, WaveBar3, from: 7,  to: 15, ms: 480, delayMs: 210); 
        }
        
        _waveStoryboard.Begin();
    }
    /// <summary>
    /// Adds one Height animation for a bar to the shared storyboard. The delay is a BeginTime
    /// offset inside the storyboard, and the sine ease keeps the motion smooth at the capped frame
    /// rate.
    /// </summary>
    private static void AddBarAnim(Storyboard sb, Rectangle bar, double from, double to, int ms, int delayMs) 
    { 
        var anim = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(ms)) 
        { 
            BeginTime = TimeSpan.FromMilliseconds(delayMs),
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
        }; 
        Storyboard.SetTarget(anim, bar); 
        Storyboard.SetTargetProperty(anim, new PropertyPath(HeightProperty)); 
        sb.Children.Add(anim); 
    }
    private void StopWaveAnimation() 
    { 
        // Returns early unless a start actually ran, so the resting heights below are not
        // reapplied needlessly.
        if (!_waveAnimating) return; 
        _waveAnimating = false; 
        _waveStoryboard?.Stop(); 
        // Stopping removes the animation clocks, so these fixed resting heights become the values
        // the bars show.
        WaveBar1.Height = 8; WaveBar2.Height = 14; WaveBar3.Height = 10; 
    }
    /// <summary>
    /// Tabs are numbered 0 connect, 1 devices, 2 settings and 3 gallery. Any other value hides
    /// every tab and marks every nav button unselected.
    /// </summary>
    private void SwitchTab(int tab)
    { 
        // Leaving settings also dismisses the remote-access intro overlay, so it never shows over
        // another tab.
        if (tab != 2) WanIntroOverlay.Visibility = Visibility.Collapsed; 
        TabConnect.Visibility  = tab == 0 ? Visibility.Visible : Visibility.Collapsed; 
        TabDevices.Visibility  = tab == 1 ? Visibility.Visible : Visibility.Collapsed; 
        TabSettings.Visibility = tab == 2 ? Visibility.Visible : Visibility.Collapsed; 
        TabGallery.Visibility  = tab == 3 ? Visibility.Visible : Visibility.Collapsed; 
        // The nav buttons carry their selection state as a string in Tag rather than in a property
        // of their own.
        NavConnectBtn.Tag  = tab == 0 ? "Selected" : "Unselected"; 
        NavDevicesBtn.Tag  = tab == 1 ? "Selected" : "Unselected"; 
        NavSettingsBtn.Tag = tab == 2 ? "Selected" : "Unselected"; 
        NavGalleryBtn.Tag  = tab == 3 ? "Selected" : "Unselected"; 
        
        if (tab == 1) 
        {
            // The device list is reloaded from the store on every visit, so it reflects changes
            // made while another tab was showing.
            RefreshDevicesList(_runtime.DeviceStore.ListDevices());
        }
        else if (tab == 2) 
        { 
            ApplyWanUi(_runtime.IsChinese); 
            // The intro shows only when remote access is enabled and _wanIntroSeen is still false.
            if (_runtime.RemoteAccessEnabled && !_wanIntroSeen) ShowWanIntro(); 
        }
        else if (tab == 3)
        {
            UpdateGalleryBadges();
            RefreshGalleryList();
        }
    }
    public void ShowGalleryTab() => SwitchTab(3);
    public void ShowSettingsAndCheckUpdates() 
    { 
        SwitchTab(2); 
        // The interactive update check runs only outside an MSIX package. It is started without
        // awaiting, so the tab switch returns immediately.
        if (!MsixPackagingHelper.IsPackagedMsix()) 
        {
            CheckForUpdatesInteractiveAsync(); 
        }
    }
    private void NavConnect_Click(object sender, RoutedEventArgs e)  => SwitchTab(0);
    private void NavDevices_Click(object sender, RoutedEventArgs e)  => SwitchTab(1);
    private void NavSettings_Click(object sender, RoutedEventArgs e) => SwitchTab(2);
    private void NavGallery_Click(object sender, RoutedEventArgs e)  => SwitchTab(3);
    private void UpdateGalleryBadges()
    {
        int count = WinMediaVaultStore.Shared.Count;
        GalleryCountBadge.Text = count.ToString();
        // The header badge shows the exact count, but the nav badge caps at "99+". For example,
        // 150 items show "150" in the header and "99+" on the nav badge.
        NavGalleryBadgeText.Text = count > 99 ? "99+" : count.ToString();
        NavGalleryBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // With no items, the clear button is disabled and dimmed to 45% opacity.
        GalleryClearBtn.IsEnabled = count > 0;
        GalleryClearBtn.Opacity = count > 0 ? 1.0 : 0.45;
    }
    private void RefreshGalleryList()
    {
        var items = WinMediaVaultStore.Shared.ListItems();
        UpdateGalleryBadges();

        // 列表变了：清掉已经不存在的选中项
        var validIds = new HashSet<string>(items.Select(i => i.Id), StringComparer.Ordinal);
        // Ids whose items no longer exist are dropped from the selection, so deleted images never
        // stay counted as selected.
        _selectedVaultIds.RemoveWhere(id => !validIds.Contains(id));

        if (items.Count == 0)
        {
            GalleryEmptyState.Visibility = Visibility.Visible;
            GalleryScroller.Visibility = Visibility.Collapsed;
            GalleryPanel.Children.Clear();
            _galleryCardVisuals.Clear();
            _selectedVaultIds.Clear();
            _galleryMarqueeMode = false;
            UpdateGallerySelectionBar();
            // Setting "empty" guarantees that the next non-empty list builds a signature that
            // differs, which forces a full rebuild.
            _lastGallerySignature = "empty";
            return;
        }
        GalleryEmptyState.Visibility = Visibility.Collapsed;
        GalleryScroller.Visibility = Visibility.Visible;

        // 重建签名需要包含“复制成功”态（复制后卡片的按钮/边框要立刻变样）
        var zh = _runtime.IsChinese;
        // The signature changes when the language, the copied item, marquee mode, or the order,
        // ids or smart action of any item change. For example, if an item moves from vault to
        // pasted, its id:SmartAction part changes and the cards are rebuilt.
        var sig = $"{zh}|{_copiedVaultId}|{_galleryMarqueeMode}|" +
                  string.Join(";", items.Select(i => $"{i.Id}:{i.SmartAction}"));
        // An unchanged signature means the existing cards are still correct, so only the check
        // marks and the selection bar are refreshed.
        if (sig == _lastGallerySignature)
        {
            UpdateGallerySelectionVisuals();
            UpdateGallerySelectionBar();
            return;
        }
        _lastGallerySignature = sig;

        GalleryPanel.Children.Clear();
        _galleryCardVisuals.Clear();
        for (int i = 0; i < items.Count; i++)
            GalleryPanel.Children.Add(BuildGalleryCard(items[i], zh, endOfRow: (i % 3 == 2)));
        UpdateGallerySelectionVisuals();
        UpdateGallerySelectionBar();
    }

    /// <summary>
    /// Builds one card with a thumbnail, labels and action buttons, wires its pointer gestures, and
    /// registers it in _galleryCardVisuals under the item id. The copied and pasted states are
    /// fixed when the card is built, which is why they feed the rebuild signature.
    /// </summary>
    private Border BuildGalleryCard(WinVaultItem item, bool zh, bool endOfRow)
    {
        bool isPasted = string.Equals(item.SmartAction, "pasted", StringComparison.OrdinalIgnoreCase);
        bool isCopied = string.Equals(_copiedVaultId, item.Id, StringComparison.Ordinal);

        var card = new Border
        {
            Width = 144,
            CornerRadius = new CornerRadius(11),
            Background = CardDefaultBgBrush,
            BorderThickness = new Thickness(1.6),
            BorderBrush = TransparentBrush,
            Padding = new Thickness(6),
            Margin = new Thickness(0, 0, endOfRow ? 0 : 10, 10),
            Tag = item.Id
        };
        var stack = new StackPanel();

        var thumbGrid = new Grid
        {
            Width = 130,
            Height = 90,
            Cursor = System.Windows.Input.Cursors.Hand,
            Tag = "VaultThumb"
        };
        var thumbHost = new Border
        {
            Width = 130,
            Height = 90,
            CornerRadius = new CornerRadius(8),
            Background = Surface1Brush,
            ClipToBounds = true
        };
        // When no thumbnail can be loaded (null), an icon glyph stands in for the image.
        var thumb = WinMediaVaultStore.LoadThumbnail(item.FilePath, 240);
        FrameworkElement thumbContent;
        if (thumb is null)
        {
            thumbContent = new TextBlock
            {
                Text = "\uEB9F",
                FontFamily = IconFont,
                FontSize = 22,
                Foreground = Ink3Brush,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
        else
        {
            thumbContent = new System.Windows.Controls.Image
            {
                Source = thumb,
                Stretch = Stretch.UniformToFill,
                Width = 130,
                Height = 90
            };
        }
        thumbHost.Child = thumbContent;
        thumbGrid.Children.Add(thumbHost);

        var checkGlyph = new TextBlock
        {
            Text = "\uE73E",
            FontFamily = IconFont,
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = OnIceBrush,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        // The check badge starts collapsed and is stored with the card, so selection changes can
        // restyle it without rebuilding the card.
        var checkBadge = new Border
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(9),
            Background = CardCheckOffBgBrush,
            BorderThickness = new Thickness(1.2),
            BorderBrush = Ink2Brush,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(5, 5, 0, 0),
            Visibility = Visibility.Collapsed,
            Child = checkGlyph
        };
        thumbGrid.Children.Add(checkBadge);

        // A translucent pill in the bottom-left corner shows the source name, trimmed with an
        // ellipsis beyond 68 px.
        thumbGrid.Children.Add(new Border
        {
            Background = FreezeBrush(WpfColor.FromArgb(184, 16, 18, 22)),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(5, 1.5, 5, 1.5),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(5, 0, 0, 5),
            Child = new TextBlock
            {
                Text = item.SourceName,
                FontSize = 9.5,
                Foreground = Ink1Brush,
                MaxWidth = 68,
                TextTrimming = TextTrimming.CharacterEllipsis
            }
        });

        // The top-right pill distinguishes items already pasted into an app from items only stored
        // in the vault, using both colour and text.
        thumbGrid.Children.Add(new Border
        {
            Background = isPasted
                ? FreezeBrush(WpfColor.FromArgb(204, 30, 78, 57))
                : FreezeBrush(WpfColor.FromArgb(204, 22, 52, 73)),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(5, 1.5, 5, 1.5),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 5, 5, 0),
            Child = new TextBlock
            {
                Text = isPasted ? (zh ? "已贴入" : "Pasted") : (zh ? "图库" : "Vault"),
                FontSize = 9.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = isPasted ? OkBrush : IceBrush
            }
        });

        // These locals are captured by the three handlers below, so each card tracks its own
        // press, drag flag and start point.
        bool down = false;
        bool dragged = false;
        var startPt = default(System.Windows.Point);
        string itemPath = item.FilePath;

        thumbGrid.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // In marquee mode, presses are not recorded, so no click or drag can start from a
            // thumbnail.
            if (_galleryMarqueeMode) return;
            down = true;
            dragged = false;
            startPt = e.GetPosition(thumbGrid);
        };
        thumbGrid.PreviewMouseMove += (_, e) =>
        {
            if (_galleryMarqueeMode || _isMarqueeDragging || !down || dragged || e.LeftButton != MouseButtonState.Pressed) return;
            var pos = e.GetPosition(thumbGrid);
            // A drag starts only after the pointer moves at least 6 px on either axis. For
            // example, a move of 5 px right and 4 px down is still treated as a click.
            if (Math.Abs(pos.X - startPt.X) < 6 && Math.Abs(pos.Y - startPt.Y) < 6) return;

            // Dragging a card that is part of a multi-selection drags every selected file that
            // still exists, in store order. Otherwise only this card's file is dragged, and only
            // if it exists on disk.
            string[] paths = _selectedVaultIds.Contains(item.Id) && _selectedVaultIds.Count > 1
                ? WinMediaVaultStore.Shared.ListItems()
                    .Where(it => _selectedVaultIds.Contains(it.Id) && File.Exists(it.FilePath))
                    .Select(it => it.FilePath)
                    .ToArray()
                : File.Exists(itemPath) ? new[] { itemPath } : Array.Empty<string>();
            if (paths.Length == 0) return;

            // The flags are set before DoDragDrop, which blocks until the drop ends, so the
            // following button-up is not treated as a click. Any exception from the drag is
            // swallowed.
            dragged = true;
            down = false;
            try
            {
                System.Windows.DragDrop.DoDragDrop(thumbGrid,
                    new System.Windows.DataObject(System.Windows.DataFormats.FileDrop, paths),
                    System.Windows.DragDropEffects.Copy);
            }
            catch
            {
            }
        };
        thumbGrid.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (_galleryMarqueeMode || _isMarqueeDragging)
            {
                down = false;
                return;
            }
            // It counts as a click only if the press began on this thumbnail and no drag started.
            bool wasClick = down && !dragged;
            down = false;
            if (!wasClick) return;

            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            // A double-click with no modifier keys copies the item instead of changing the
            // selection.
            if (e.ClickCount >= 2 && !ctrl && !shift)
            {
                CopyGalleryItem(item);
                return;
            }
            HandleGalleryCardClick(item.Id, ctrl, shift);
        };
        thumbGrid.ToolTip = zh
            ? "单击选中（空白处拖动可框选多张），按住拖拽可批量插入任意应用"
            : "Click to select (drag empty area to marquee-select), drag out into any app";
        stack.Children.Add(thumbGrid);

        stack.Children.Add(new TextBlock
        {
            Text = item.FileName,
            FontSize = 11,
            FontWeight = FontWeights.Medium,
            Foreground = Ink1Brush,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(2, 6, 2, 0)
        });

        // The subtitle shows the target app only for pasted items that name one. Otherwise it
        // shows the local receive time, formatted as MM-dd HH:mm from Unix milliseconds.
        string subtitle = !isPasted || string.IsNullOrWhiteSpace(item.TargetApp)
            ? DateTimeOffset.FromUnixTimeMilliseconds(item.ReceivedAtUnixMs).ToLocalTime().ToString("MM-dd HH:mm")
            : "→ " + item.TargetApp;
        stack.Children.Add(new TextBlock
        {
            Text = subtitle,
            FontSize = 10,
            Foreground = Ink3Brush,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(2, 1, 2, 6)
        });

        var actions = new Grid();
        // The copy button takes the remaining width in its star column, and the two icon buttons
        // size to their content.
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var copyBtn = CreateInlineRowButton(
            isCopied ? (zh ? "已复制" : "Copied") : (zh ? "复制" : "Copy"),
            isCopied ? OkSoftBrush : Surface2Brush,
            isCopied ? OkBrush : Ink1Brush,
            () => CopyGalleryItem(item));
        copyBtn.FontSize = 10.5;
        copyBtn.Padding = new Thickness(6, 3.5, 6, 3.5);
        Grid.SetColumn(copyBtn, 0);
        actions.Children.Add(copyBtn);

        var revealBtn = CreateGalleryIconButton("\uE8B7", Ink2Brush, zh ? "在资源管理器中显示" : "Show in Explorer",
            () => WinMediaVaultStore.RevealFile(item.FilePath));
        revealBtn.Margin = new Thickness(4, 0, 0, 0);
        Grid.SetColumn(revealBtn, 1);
        actions.Children.Add(revealBtn);

        var deleteBtn = CreateGalleryIconButton("\uE74D", Ink3Brush, zh ? "删除" : "Delete", () =>
        {
            // The id is removed from the selection before the store deletes the item. The gallery
            // list itself is not rebuilt here.
            _selectedVaultIds.Remove(item.Id);
            WinMediaVaultStore.Shared.Delete(item.Id);
        });
        deleteBtn.Margin = new Thickness(3, 0, 0, 0);
        Grid.SetColumn(deleteBtn, 2);
        actions.Children.Add(deleteBtn);

        stack.Children.Add(actions);
        card.Child = stack;

        _galleryCardVisuals[item.Id] = (card, checkBadge, checkGlyph, item);
        return card;
    }

    /// <summary>
    /// Applies click-selection rules in store order, then refreshes the check marks and the
    /// selection bar. Shift selects a range from the last clicked item, Ctrl toggles, and a plain
    /// click selects a single item or deselects it.
    /// </summary>
    private void HandleGalleryCardClick(string itemId, bool ctrl, bool shift)
    {
        var items = WinMediaVaultStore.Shared.ListItems();
        // For a Shift-click range, the anchor is the last item clicked without Shift and stays
        // put. For example, with the anchor at index 4, Shift-clicking index 1 selects 1 through
        // 4. Adding Ctrl keeps the existing selection. If the anchor no longer exists, the click
        // falls through to the rules below.
        if (shift && !string.IsNullOrEmpty(_lastClickedVaultId))
        {
            int anchor = items.FindIndex(x => x.Id == _lastClickedVaultId);
            int target = items.FindIndex(x => x.Id == itemId);
            if (anchor >= 0 && target >= 0)
            {
                if (!ctrl) _selectedVaultIds.Clear();
                for (int i = Math.Min(anchor, target); i <= Math.Max(anchor, target); i++)
                    _selectedVaultIds.Add(items[i].Id);
                UpdateGallerySelectionVisuals();
                UpdateGallerySelectionBar();
                return;
            }
        }

        if (ctrl)
        {
            // HashSet.Add returns false when the id is already present, so Ctrl-clicking a
            // selected item removes it.
            if (!_selectedVaultIds.Add(itemId)) _selectedVaultIds.Remove(itemId);
            _lastClickedVaultId = itemId;
        }
        else if (_selectedVaultIds.Count == 1 && _selectedVaultIds.Contains(itemId))
        {
            // A plain click on the only selected item clears the selection and the anchor.
            _selectedVaultIds.Clear();
            _lastClickedVaultId = null;
        }
        else
        {
            _selectedVaultIds.Clear();
            _selectedVaultIds.Add(itemId);
            _lastClickedVaultId = itemId;
        }
        UpdateGallerySelectionVisuals();
        UpdateGallerySelectionBar();
    }
}
