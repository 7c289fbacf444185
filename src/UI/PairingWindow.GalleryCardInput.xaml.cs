/*
 * Turns press, move and release on one gallery card into either a file drag-out or a click, and
 * does nothing while the owning window is in marquee mode. A press records the start point; a move
 * of 6 pixels or more on either axis starts a copy drag of this card's file or of every selected
 * file still on disk. A release without a drag is a click: a plain double click copies the item,
 * and any other click goes to the window's selection handler. The menu actions copy, reveal or
 * delete the item through the owner and the vault store.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HiddenPadWin.Native;
using Point = System.Windows.Point;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;

namespace HiddenPadWin.UI
{
    public partial class PairingWindow : Window
    {
        // Pointer state shared by the mouse handlers and menu actions of a single gallery card.
        private sealed class GalleryCardInteraction
        {
            public PairingWindow Owner = null!;
            /// <summary>
            /// Down and Dragged together let the release tell a click from a finished drag; a press
            /// resets both.
            /// </summary>
            public bool Down;
            public bool Dragged;
            public Point StartPoint;
            public Grid ThumbGrid = null!;
            public WinVaultItem Item = null!;
            public string ItemPath = null!;

            public void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            {
                if (Owner._galleryMarqueeMode)
                {
                    return;
                }

                Down = true;
                Dragged = false;
                StartPoint = e.GetPosition(ThumbGrid);
            }

            public void OnMouseMove(object sender, MouseEventArgs e)
            {
                // Ignores moves during marquee selection, after this gesture already dragged,
                // without a press on this card, or once the left button is up.
                if ((Owner._galleryMarqueeMode || Owner._isMarqueeDragging || !Down) | Dragged || e.LeftButton != MouseButtonState.Pressed)
                {
                    return;
                }

                var p = e.GetPosition(ThumbGrid);
                // Example: from a start of (10,10), a pointer at (14,15) is under 6 on both axes
                // and stays a click, while (17,10) starts a drag.
                if (Math.Abs(p.X - StartPoint.X) < 6 && Math.Abs(p.Y - StartPoint.Y) < 6)
                {
                    return;
                }

                // 已选中多项时整体拖出，否则只拖当前卡片。
                string[] paths = Owner._selectedVaultIds.Contains(Item.Id) && Owner._selectedVaultIds.Count > 1
                    ? WinMediaVaultStore.Shared.ListItems().Where(IsSelectedAndPresent).Select(it => it.FilePath).ToArray()
                    : File.Exists(ItemPath) ? new[] { ItemPath } : Array.Empty<string>();
                // With nothing to drag, Down stays set, so the release can still count as a click.
                if (paths.Length == 0)
                {
                    return;
                }

                // Set before the blocking DoDragDrop call so that the release ending the drag is
                // not handled as a click.
                Dragged = true;
                Down = false;
                try
                {
                    DragDrop.DoDragDrop(ThumbGrid, new DataObject(DataFormats.FileDrop, paths), DragDropEffects.Copy);
                }
                catch { }
            }

            private bool IsSelectedAndPresent(WinVaultItem it)
            {
                return Owner._selectedVaultIds.Contains(it.Id) && File.Exists(it.FilePath);
            }

            public void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
            {
                if (Owner._galleryMarqueeMode || Owner._isMarqueeDragging)
                {
                    Down = false;
                    return;
                }

                bool wasClick = Down && !Dragged;
                Down = false;
                if (!wasClick)
                {
                    return;
                }

                bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
                bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                // A double click with Ctrl or Shift held falls through to selection instead of
                // copying.
                if (e.ClickCount >= 2 && !ctrl && !shift)
                {
                    Owner.CopyGalleryItem(Item);
                    return;
                }

                Owner.HandleGalleryCardClick(Item.Id, ctrl, shift);
            }

            public void CopyItem()
            {
                Owner.CopyGalleryItem(Item);
            }

            public void RevealItem()
            {
                WinMediaVaultStore.RevealFile(Item.FilePath);
            }

            public void DeleteItem()
            {
                // Removes the id from the selection before the store deletes the item, so the
                // selection does not keep a deleted id.
                Owner._selectedVaultIds.Remove(Item.Id);
                WinMediaVaultStore.Shared.Delete(Item.Id);
            }
        }
    }
}
