/*
 * Builds and maintains the toggle buttons in a GTK ButtonBox for an adapter, an evaluation board
 * and the adapter's gate drives, and keeps each button's image and markup label in step with
 * device state. Each button is identified only by its widget Name ("adapter", "evalboard", or
 * "gatedrive" followed by the drive's IPv6 address), and all lookups, removals and state changes
 * find buttons by matching on that name. AddToggleButton gives each button a VBox holding an Image
 * above a markup Label. ChangeToggleButtonImage and ChangeToggleButtonLabel later rebuild those
 * two children in place. SetActiveButton swaps images between active and inactive variants so that
 * only one device shows as selected.
 */
using Gtk;
using Insight;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanviVel.GUI
{
    /// <summary>
    /// Stateless helpers: every method takes the ButtonBox to act on, and the buttons' names are
    /// the only record of which device each button belongs to.
    /// </summary>
    public static class DeviceButtonBox
    {
        /// <summary>
        /// The label is set as Pango markup, so its newlines give three lines: maker, model and
        /// SCPI version, then part number, then release and port count.
        /// </summary>
        public static void AddAdapterButton(ButtonBox box, Insight.Adapter adapter, ButtonBoxImages images,  EventHandler ev)
        {
            var label_text = adapter.Manufacturer + " " + adapter.Model + 
                "  v" + adapter.SCPIVersion.ToString() +
                "\n" + adapter.PartNumber +
                "\n" + adapter.Release +
                "  " + adapter.PortCount.ToString() + " ports";

            // The name "adapter" is what RemoveAdapterButton and SetActiveButton match with
            // Contains.
            AddToggleButton(box, images.AdapterInactive, label_text, "adapter", ev);
        }

        /// <summary>
        /// Removes every child whose name contains "adapter", not only the button this class added.
        /// </summary>
        public static void RemoveAdapterButton(ButtonBox box)
        {
            foreach (Button button in box.AllChildren)
            {
                if (button.Name.Contains("adapter"))
                {
                    box.Remove(button);
                }
            }
        }

        /// <summary>
        /// Uses the same text as TJButtonUpdate, so a label set here looks the same as a refreshed
        /// one.
        /// </summary>
        public static void AddEvalBoardButton(ButtonBox box, VELMENEX.EvalBoard evalboard,
            ButtonBoxImages images, EventHandler ev)
        {
            AddToggleButton(box, images.EvalBoardInactive,
                TJButtonText(evalboard), "evalboard", ev);
        }

        /// <summary>
        /// A null button is ignored, so callers can pass the result of a lookup that found nothing.
        /// </summary>
        public static void TJButtonUpdate(Gtk.ToggleButton button, VELMENEX.EvalBoard evalboard)
        {
            if (button == null)
                return;

            ChangeToggleButtonLabel(button, TJButtonText(evalboard));
        }

        /// <summary>
        /// Builds the evaluation board's four-line label. A LogFileMarkVal of 0 or below gives "No
        /// log marks."; for example, 3 gives "Last log mark: 3".
        /// </summary>
        public static string TJButtonText(VELMENEX.EvalBoard evalboard)
        {
            return evalboard.Manufacturer
                    + "\n" + evalboard.Model
                    + "\nv" + evalboard.SCPIVersion.ToString()
                    + " " + evalboard.PartNumber
                    + "\n" + ((evalboard.LogFileMarkVal > 0) ? "Last log mark: " + evalboard.LogFileMarkVal.ToString()
                                                             : "No log marks.");
        }

        public static void RemoveEvalBoardButton(ButtonBox box)
        {
            foreach (Button button in box.AllChildren)
            {
                if (button.Name.Contains("evalboard"))
                {
                    box.Remove(button);
                }
            }
        }

        /// <summary>
        /// Creates a button for each gate drive that has an entry in gd_infos, or refreshes the
        /// existing one, then puts them in order. The image is the active or inactive variant
        /// depending on whether the drive is active_gd, and the warning variant when the drive is
        /// in its bootloader or unsupported.
        /// </summary>
        public static void AddGDButtons(ButtonBox box, Insight.Adapter adapter, Dictionary<string, GdInfo> gd_infos,
            GateDrive active_gd, ButtonBoxImages images, EventHandler ev)
        {
            // Sorts by port and then by IPv6 address. For example, drives on ports 2, 1, 1 come
            // out with the two port-1 drives first, ordered by address string.
            var gate_drives = adapter.GateDrives.ToList<Insight.GateDrive>().OrderBy(
                g => g.PortNumber).ThenBy(g => g.IPv6Address).ToList<Insight.GateDrive>();
            // Maps IPv6 address to button so the reorder pass below can find each drive's button.
            // Dictionary.Add throws if two drives share an address.
            var buttons  = new Dictionary<string, Button>();

            foreach (var gd in gate_drives)
            {
                TreeModel cfg_model;
                // The drive is compared with active_gd using !=, which picks the active or
                // inactive image.
                var btn_img = ((gd != active_gd)
                                       ? ((gd.InBootloader || gd.Unsupported) ? images.GDWarnInactive
                                                                              :  images.GDInactive)
                                       : ((gd.InBootloader || gd.Unsupported) ? images.GDWarnActive
                                                                              :  images.GDActive));

                try
                {
                    // The drive's config tree model decides whether its label is drawn as changed
                    // (red) or unchanged.
                    cfg_model = gd_infos[gd.IPv6Address].CfgModel;
                }
                catch (KeyNotFoundException)
                {
                    System.Console.WriteLine("ERROR! Couldn't find gatedrive in infos?!");
                    // A drive with no info entry gets no button. It is also left out of the
                    // dictionary, so the reorder loop skips it.
                    continue;
                }

                var button = AddGDButton(box, gd, cfg_model, btn_img, ev);
                buttons.Add(gd.IPv6Address, button);
            }

            /* Execute after all buttons are added. Flipping order in enumeration will cause N^2 operation. */
            var i = 1;
            // Positions start at 1, so whatever child is already first keeps slot 0 ahead of the
            // drives. A drive that got no button above is skipped.
            foreach (var gd in gate_drives)
            {
                if (!buttons.ContainsKey(gd.IPv6Address))
                    continue;
                // Existing buttons are not moved when refreshed, so this pass is what puts both
                // new and reused buttons into port order.
                box.ReorderChild(buttons[gd.IPv6Address], i);
                i++;
            }
        }

        /// <summary>
        /// Resets every gate drive button's label to plain text. First throws
        /// InvalidOperationException if a button's address matches no drive on the adapter, so
        /// stale buttons must already be gone, for example through RemoveStaleGDButtons.
        /// </summary>
        public static void SetAllGDButtonsUnchanged(ButtonBox box, Insight.Adapter adapter)
        {
            foreach (Button button in box.AllChildren)
            {
                if (button.Name.Contains("gatedrive"))
                {
                    // Removing the "gatedrive" prefix from the name leaves the IPv6 address the
                    // button was created with.
                    var ipv6addr = button.Name.Replace("gatedrive", "");
                    SetGDButtonUnchanged(button, adapter.GateDrives.First((g) => { return g.IPv6Address == ipv6addr; }));
                }
            }
        }


        /// <summary>
        /// Applies to every child, including adapter and evalboard buttons. It overrides the
        /// per-drive sensitivity that AddGDButton and SetActiveButton set.
        /// </summary>
        public static void SetAllButtonsSensitivity(ButtonBox box, bool sensitive)
        {
            foreach (Button button in box.AllChildren)
                button.Sensitive = sensitive;
        }


        /// <summary>
        /// Gives three lines after a leading newline: port and device type, display name, serial. A
        /// serial of the literal string "None" shows as "No serial number", a null FriendlyName
        /// falls back to ProductCode, and an unsupported drive shows its PLD part number with "?"
        /// in place of "GATE DRIVE". Values are escaped because the label is markup.
        /// </summary>
        private static string GDButtonText(Insight.GateDrive gd)
        {
            var serial_number = ((gd.SerialNumber != "None") ? gd.SerialNumber : "No serial number");
            var display_name = ((gd.FriendlyName != null) ? gd.FriendlyName : gd.ProductCode);
            var device_type = ((gd.Unsupported) ? gd.PldPartNumber + "?" : "GATE DRIVE");

            return "\n Port " + gd.PortNumber.ToString() + ": " + GLib.Markup.EscapeText(device_type) + "\n " + GLib.Markup.EscapeText(display_name)
                           + "\n " + GLib.Markup.EscapeText(serial_number);
        }

        /// <summary>
        /// Reuses a button found by exact name instead of adding a duplicate. Either way, the label
        /// reflects whether the config model has changed.
        /// </summary>
        private static Button AddGDButton(ButtonBox box, Insight.GateDrive gd,
                                TreeModel model, Image image, EventHandler ev)
        {
            /* If gatedrive button exists is already in the button box, update it */
            var button = GetButtonFromGateDrive(box, gd);

            if (button == null)
            {
                button = AddToggleButton(box, image, GDButtonText(gd), "gatedrive" + gd.IPv6Address, ev);

                // A new button is first built with plain text and then relabeled, so a changed
                // model still ends up red.
                if (CfgTreeView.IsTreeModelChanged(model))
                    SetGDButtonChanged(button, gd);
                else
                    SetGDButtonUnchanged(button, gd);
            }
            else
            {
                Console.WriteLine("Button exists for gd: " + gd.IPv6Address);

                if (CfgTreeView.IsTreeModelChanged(model))
                    SetGDButtonChanged(button, gd);
                else
                    SetGDButtonUnchanged(button, gd);

                // A fresh Image is built from the pixbuf. ChangeToggleButtonImage does nothing
                // when it is the pixbuf already shown.
                ChangeToggleButtonImage(button, new Image(image.Pixbuf));
            }

            // Unsupported drives get a button that cannot be clicked.
            button.Sensitive = !gd.Unsupported;
            return button;
        }

        /// <summary>
        /// Removes every child, whatever its name.
        /// </summary>
        public static void RemoveAllButtons(ButtonBox box)
        {
            foreach (Button button in box.AllChildren)
            {
                box.Remove(button);
            }
        }

        /// <summary>
        /// Matches any name containing "gatedrive", so adapter and evalboard buttons stay.
        /// </summary>
        public static void RemoveAllGDButtons(ButtonBox box)
        {
            foreach (Button button in box.AllChildren)
            {
                if (button.Name.Contains("gatedrive"))
                    box.Remove(button);
            }
        }

        /* Remove all unused buttons */
        public static void RemoveStaleGDButtons(ButtonBox box, Insight.Adapter adapter)
        {
            // A button is stale when no gate drive on the adapter has the address taken from its
            // name.
            foreach (Button button in box.AllChildren)
            {
                if (button.Name.Contains("gatedrive"))
                {
                    var ipv6addr = button.Name.Replace("gatedrive", "");

                    if (!adapter.GateDrives.Any((g) => { return g.IPv6Address == ipv6addr; }))
                    {
                        Console.WriteLine("Removing stale gd button for gd " + ipv6addr);
                        box.Remove(button);
                    }
                }
            }
        }


        /// <summary>
        /// Builds a ToggleButton whose child is a VBox with the image packed first and the label
        /// second. The other helpers rely on that layout when they look for or replace those
        /// widgets.
        /// </summary>
        private static ToggleButton AddToggleButton(ButtonBox bbox, Image image, string label_text,
                                           string name, EventHandler ev)
        {
            var button = new ToggleButton();

            button.CanFocus = true;
            button.Name = name;
            button.UseUnderline = true;
            var button_img_label = new VBox(false, 0);
            button_img_label.BorderWidth = 2;
            // Each button gets its own Image built from the shared pixbuf, because one Image
            // widget can have only one parent.
            var button_image = new Image(image.Pixbuf);
            var label = new Label();
            // The text is parsed as Pango markup, which is why gate drive text is escaped before
            // it gets here.
            label.UseMarkup = true;
            label.LabelProp = label_text;
            button_image.Show();
            label.Show();
            button_img_label.PackStart(button_image, false, false, 2);
            button_img_label.PackStart(label, false, false, 2);
            button.Add(button_img_label);
            button_img_label.Show();
            // The same handler is used for every button; it tells them apart by the sender's name.
            button.Toggled += ev;

            bbox.Add(button);
            button.ImagePosition = Gtk.PositionType.Top;
            button.Visible = true;
            return button;
        }

        /// <summary>
        /// Returns the first Image in the button's VBox, or null when the child is not a VBox or
        /// holds no image.
        /// </summary>
        private static Image GetButtonImage(Button button)
        {
            if (button.Child is VBox)
            {
                foreach (object widget in (button.Child as VBox).AllChildren)
                {
                    if (widget is Image)
                        return widget as Image;
                }
            }

            return null;
        }

        /// <summary>
        /// Replaces the button's image while keeping its label below it. The change is skipped when
        /// the new image shares the current one's Pixbuf.
        /// </summary>
        private static void ChangeToggleButtonImage(Button button, Gtk.Image image)
        {
            var current_image = GetButtonImage(button);
            if (current_image != null && image.Pixbuf == current_image.Pixbuf)
            {
                Console.WriteLine("Ignoring button image change");
                return;
            }

            if (button.Child is VBox)
            {
                Label label = null;
                var box_layout = (button.Child as VBox);

                // Both the image and the label are taken out so they can be packed back in order.
                // PackStart adds after the existing children, so packing only the image would put
                // it below the label.
                foreach (var widget in box_layout.AllChildren)
                {
                    if (widget is Image)
                        box_layout.Remove(widget as Widget);

                    if (widget is Label)
                    {
                        label = (widget as Label);
                        box_layout.Remove(widget as Widget);
                    }
                }

                // If no label was found, the method returns here with the old image already
                // removed and the new one not packed.
                if (label == null)
                {
                    Console.WriteLine("Couldn't find a label?! bailing");
                    return;
                }

                box_layout.PackStart(image, false, false, 2);
                box_layout.PackStart(label, false, false, 2);
                image.Show();
                label.Show();
            }
            else
            {
                Console.WriteLine("button child isn't vbox?");
            }
        }

        /// <summary>
        /// Replaces any Label in the button's VBox with a new markup label packed last, so it stays
        /// below the image.
        /// </summary>
        public static void ChangeToggleButtonLabel(Button button, string markup)
        {
            if (button.Child is VBox)
            {
                var box_layout = (button.Child as VBox);

                foreach (var widget in box_layout.AllChildren)
                {
                    if (widget is Label)
                        box_layout.Remove(widget as Widget);
                }

                var label = new Label();
                label.UseMarkup = true;
                label.LabelProp = markup;
                box_layout.PackStart(label, false, false, 2);
                label.Show();
            }
            else
            {
                Console.WriteLine("button child isn't vbox?");
            }
        }

        /// <summary>
        /// Draws the same three lines as GDButtonText, but in bold red, marking a drive whose
        /// configuration has changed.
        /// </summary>
        public static void SetGDButtonChanged(Button button, Insight.GateDrive gd)
        {
            var serial_number = ((gd.SerialNumber != "None") ? gd.SerialNumber : "No serial number");
            var display_name = ((gd.FriendlyName != null) ? gd.FriendlyName : gd.ProductCode);
            var device_type = ((gd.Unsupported) ? gd.PldPartNumber + "?" : "GATE DRIVE");
            var markup = "<span foreground=\"red\"><b>"
                       + "\n Port " + gd.PortNumber.ToString() + ": " + GLib.Markup.EscapeText(device_type)
                       + "\n " + GLib.Markup.EscapeText(display_name)
                       + "\n " + GLib.Markup.EscapeText(serial_number)
                       + "</b></span>";

            ChangeToggleButtonLabel(button, markup);
        }

        /// <summary>
        /// Does nothing when no button carries this drive's name.
        /// </summary>
        public static void SetGDButtonChanged(ButtonBox bbox, Insight.GateDrive gd)
        {
            var button = GetButtonFromGateDrive(bbox, gd);

            if (button != null)
                SetGDButtonChanged(button, gd);
        }


        /// <summary>
        /// Alternates the drive's button between the warning and plain inactive images on each
        /// call, with the choice stored in inf.Toggle. For example, Toggle true shows
        /// GDWarnInactive and sets Toggle to false, so the next call shows GDInactive.
        /// </summary>
        public static void ToggleGDButtonBG(ButtonBox bbox, Insight.GateDrive gd, ButtonBoxImages images, GdInfo inf)
        {
            var button = GetButtonFromGateDrive(bbox, gd);
            var btn_img = inf.Toggle
                                ? images.GDWarnInactive
                                : images.GDInactive;

            ChangeToggleButtonImage(button, new Image(btn_img.Pixbuf));
            inf.Toggle = !inf.Toggle;
        }


        /// <summary>
        /// Restores the plain, unescaped-markup label built by GDButtonText.
        /// </summary>
        public static void SetGDButtonUnchanged(Button button, Insight.GateDrive gd)
        {
            ChangeToggleButtonLabel(button, GDButtonText(gd));
        }

        public static void SetGDButtonUnchanged(ButtonBox bbox, Insight.GateDrive gd)
        {
            var button = GetButtonFromGateDrive(bbox, gd);

            if (button != null)
                SetGDButtonUnchanged(button, gd);
        }


        /// <summary>
        /// Adds a plain Button rather than a ToggleButton. It reacts to Pressed, and its image and
        /// label are set through Button.Image and Label instead of the VBox layout the other
        /// helpers expect.
        /// </summary>
        public static Button AddButton(ButtonBox bbox, Image image, string label, string name, EventHandler ev)
        {
            var button = new Button();
            button.CanFocus = true;
            button.Name = name;
            button.UseUnderline = true;
            button.Label = label;
            button.Image = new Image(image.Pixbuf);
            button.Pressed += ev;
            bbox.Add(button);
            button.ImagePosition = Gtk.PositionType.Top;
            button.BorderWidth = 0;
            button.Visible = true;
            return button;
        }


        /*
         *  Supports only 1 selected device(adapter or gd) at a given time
         */
        public static void SetActiveButton(ButtonBox bbox, ToggleButton _button, Insight.Adapter adapter,
            ButtonBoxImages images)
        {
            // Each child is cast to ToggleButton in the loop. For non-gatedrive buttons gd stays
            // null, and it is only read inside the gatedrive branches.
            foreach (ToggleButton button in bbox.AllChildren)
            {
                Insight.GateDrive gd = null;
                int port;

                if (button.Name.Contains("gatedrive"))
                {
                    // A gatedrive button whose address matches no drive on the adapter stops the
                    // whole update with OperationCanceledException.
                    if (!GetGateDriveFromButton(button, adapter, out gd, out port))
                    {
                        Console.WriteLine("Something went wrong getting button image!");
                        throw new OperationCanceledException();
                    }
                }

                // The selected button gets its active image, and every other button gets its
                // inactive image.
                if (button == _button)
                {
                    if (button.Name.Contains("gatedrive"))
                    {
                        var btn_img = (gd.InBootloader || gd.Unsupported)
                                        ? images.GDWarnActive
                                        : images.GDActive;

                        ChangeToggleButtonImage(button, new Image(btn_img.Pixbuf));
                        button.Sensitive = !gd.Unsupported;
                    }
                    else if (button.Name.Contains("adapter"))
                    {
                        ChangeToggleButtonImage(button, new Image(images.AdapterActive.Pixbuf));
                    }
                    else if (button.Name.Contains("evalboard"))
                    {
                        ChangeToggleButtonImage(button, new Image(images.EvalBoardActive.Pixbuf));
                    }
                }
                else
                {

                    if (button.Name.Contains("gatedrive"))
                    {
                        var btn_img = (gd.InBootloader || gd.Unsupported)
                                        ? images.GDWarnInactive
                                        : images.GDInactive;

                        ChangeToggleButtonImage(button, new Image(btn_img.Pixbuf));
                        button.Sensitive = !gd.Unsupported;
                    }
                    else if (button.Name.Contains("adapter"))
                    {
                        ChangeToggleButtonImage(button, new Image(images.AdapterInactive.Pixbuf));
                    }
                    else if (button.Name.Contains("evalboard"))
                    {
                        ChangeToggleButtonImage(button, new Image(images.EvalBoardInactive.Pixbuf));
                    }

                    // Setting Active to false on a button that was active raises its Toggled
                    // event, so the handler from AddToggleButton runs for deselected buttons too.
                    button.Active = false;
                }
            }
        }


        /// <summary>
        /// Recovers the drive and its port from a button's name. It returns false with gd null and
        /// port -1 when the button is not a gate drive button or no drive has that address.
        /// </summary>
        public static bool GetGateDriveFromButton(ToggleButton button, Insight.Adapter adapter,
            out Insight.GateDrive gd, out int port)
        {
            if (button.Name.Contains("gatedrive"))
            {
                var ipv6addr = button.Name.Replace("gatedrive", "");

                try
                {
                    // First throws InvalidOperationException when nothing matches, which is caught
                    // and turned into a false result.
                    gd = adapter.GateDrives.First((g) => { return g.IPv6Address == ipv6addr; });
                    port = gd.PortNumber;
                    return true;
                }
                catch (InvalidOperationException)
                {
                    Console.WriteLine("Didn't find gate drive?");
                }
            }

            gd = null;
            port = -1;
            return false;
        }

        /// <summary>
        /// Matches the full name exactly, so the address must equal the one used when the button
        /// was added. Returns null when no button matches.
        /// </summary>
        public static ToggleButton GetButtonFromGateDrive(ButtonBox bbox, Insight.GateDrive gd)
        {
            foreach (ToggleButton button in bbox.AllChildren)
            {
                if (button.Name == "gatedrive" + gd.IPv6Address)
                    return button;
            }
            return null;
        }

        /// <summary>
        /// Returns the box's first child as a ToggleButton, or null when the box is empty.
        /// </summary>
        public static ToggleButton GetFirstButton(ButtonBox bbox)
        {
            foreach (ToggleButton button in bbox.AllChildren)
            {
                return button;
            }
            return null;
        }
    }
}
