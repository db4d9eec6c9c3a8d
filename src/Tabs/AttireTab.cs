/*
 * Lets the user choose, for each created-wrestler slot, the four costume ids the game cycles
 * through as colours. OnShown scales the layout and calls Reload, which loads the catalog, slots,
 * installed outfits and saved assignments from Attire and fills the diva list. Selecting a diva, a
 * colour button or the show-all box rebuilds the card grid through ShowCards. A card click goes
 * through Pick and SetColour into the pending map, and Changed refreshes the status, list and
 * grid. Apply writes pending through Attire.Apply, and Reload then clears pending and rereads the
 * saved state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TalnoTra.Tabs
{
    /// <summary>
    /// Choose, for each diva, which of her 4 costumes are available and which one you wear.
    /// The mechanism: installed costumes are filed under
    /// the wrestler they were made from, and each wrestler slot picks 4 of them.
    /// </summary>
    public class AttireTab : ILauncherTab
    {
        /// <summary>
        /// Unscaled pixel sizes: cards pass them through S, but the static Placeholder bitmap uses
        /// them as they are and relies on the zooming PictureBox.
        /// </summary>
        private const int CardW = 300;
        private const int PicH = 200;
        /// <summary>
        /// scale stays 1 until OnShown reads Theme.Scale, so anything built in the constructor,
        /// including the buttons made by Btn, is sized at scale 1. S rounds the product, e.g. at
        /// 1.5 S(220) gives 330.
        /// </summary>
        float scale = 1f; int S(int px) => (int)Math.Round(px * scale);

        /// <summary>
        /// Win32 call used below to switch the list box and the card panel to the dark Explorer
        /// theme.
        /// </summary>
        [DllImport("uxtheme.dll", EntryPoint = "SetWindowTheme", CharSet = CharSet.Unicode)]
        static extern int SetWindowTheme(IntPtr hwnd, string app, string? idList);

        public string Title => "Attire";
        public Control View => root;

        private readonly Panel root;
        private readonly ListBox divas;
        private readonly FlowLayoutPanel cards;
        private readonly Label head, status;
        private readonly CheckBox showAll;
        /// <summary>
        /// Keyed by file path, with the empty string for a missing path, so every card that shares
        /// a preview reuses one bitmap across grid rebuilds.
        /// </summary>
        private readonly Dictionary<string, Image> imgCache = new();

        private Attire.Catalog cat = new();
        private List<Attire.Slot> slots = new();
        private List<Attire.Outfit> outfits = new();
        /// <summary>
        /// Saved assignments read at Reload; pending overlays them slot by slot wherever it has an
        /// entry.
        /// </summary>
        private Dictionary<int, int[]> current = new();
        /// <summary>
        /// SetColour removes an entry once it matches current again, so pending.Count is the number
        /// of slots that really differ from what is saved.
        /// </summary>
        private readonly Dictionary<int, int[]> pending = new(); // edit id -> four costume ids

        // The 4 colours are what the game cycles through when you press the colour button.
        int colour = 0;
        /// <summary>
        /// Shown only for slots where Editable holds; ShowCards toggles it.
        /// </summary>
        readonly FlowLayoutPanel colourBar;
        readonly Label colourNote;
        readonly List<Button> colourBtns = new();
        readonly FlowLayoutPanel bar;

        static readonly Color Bg = Theme.Bg, Panel = Theme.Surface, Line = Theme.Line,
            Ink = Theme.Ink, Muted = Theme.Muted, Accent = Theme.PinkText, Now = Theme.Purple, Render = Theme.Surface2;

        public AttireTab()
        {
            root = new Panel { Dock = DockStyle.Fill, BackColor = Bg };

            bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, BackColor = Panel, Padding = new Padding(10, 6, 10, 0), WrapContents = false };
            bar.Controls.Add(Btn("Apply", (_, _) => Apply(), 120));
            bar.Controls.Add(Btn("Default outfit", (_, _) => ResetSlot()));
            bar.Controls.Add(Btn("Reset all to default", (_, _) => ResetAll()));
            bar.Controls.Add(showAll = new DarkCheck
            {
                Text = "Show every installed costume for every slot",
                AutoSize = true, ForeColor = Muted, Margin = new Padding(0, 9, 12, 0),
            });
            bar.Controls.Add(status = new Label { AutoSize = true, ForeColor = Muted, Margin = new Padding(8, 10, 0, 0), MaximumSize = new Size(520, 0) });
            // Both the card list and Editable depend on the box, so the grid is rebuilt whenever
            // it changes.
            showAll.CheckedChanged += (_, _) => ShowCards();

            divas = new ListBox { Dock = DockStyle.Left, Width = 210, BackColor = Panel, ForeColor = Ink,
                                  BorderStyle = BorderStyle.None, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 30, IntegralHeight = false };
            divas.DrawItem += DrawDiva;
            cards = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Bg, Padding = new Padding(12) };
            // Lists and panels draw with the grey Windows theme unless their window is
            // marked dark. Do it when each window is made: painting first is not enough.
            foreach (Control c in new Control[] { divas, cards })
                c.HandleCreated += (_, _) => SetWindowTheme(c.Handle, "DarkMode_Explorer", null);
            divas.SelectedIndexChanged += (_, _) => ShowCards();

            head = new Label { Dock = DockStyle.Top, Height = 44, ForeColor = Ink, BackColor = Bg, Padding = new Padding(14, 8, 0, 0), Font = Theme.Display(15) };

            // A thin strip above the cards: the 4 colour buttons you pick an outfit into.
            colourBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, BackColor = Bg, Padding = new Padding(12, 4, 0, 0) };
            for (int c = 0; c < Attire.Colours; c++)
            {
                // The for variable is shared by all iterations; without this copy every button
                // would set colour to Attire.Colours, the value left after the loop.
                int ci = c;
                var b = Btn($"Colour {c + 1}", (_, _) => { colour = ci; ShowCards(); });
                colourBtns.Add(b);
                colourBar.Controls.Add(b);
            }
            colourBar.Controls.Add(colourNote = new Label { AutoSize = true, ForeColor = Muted, Margin = new Padding(8, 8, 0, 0) });

            // WinForms docks later-added controls first, so head takes the very top, colourBar
            // sits under it and cards fill the rest. The same applies to root: bar claims the full
            // bottom, then divas and the one-pixel divider take the left edge.
            var right = new Panel { Dock = DockStyle.Fill, BackColor = Bg };
            right.Controls.Add(cards);
            right.Controls.Add(colourBar);
            right.Controls.Add(head);
            root.Controls.Add(right);
            root.Controls.Add(new Panel { Dock = DockStyle.Left, Width = 1, BackColor = Line });
            root.Controls.Add(divas);
            root.Controls.Add(bar);
        }

        /// <summary>
        /// Padding, height and margin go through S at creation time, so they use whatever scale is
        /// current when the button is made.
        /// </summary>
        Button Btn(string text, EventHandler click, int w = 120)
        {
            var b = new FlatButton { Text = text, AutoSize = true, Padding = new Padding(S(10), 0, S(10), 0),
                                     MinimumSize = new Size(0, S(32)), Margin = new Padding(0, S(2), S(8), 0) };
            b.Click += click;
            return b;
        }

        public void OnShown()
        {
            scale = Theme.Scale;
            divas.Width = S(220); divas.ItemHeight = S(30);
            bar.Height = S(46);
            head.Height = S(44);
            colourBar.Height = S(40);
            status.MaximumSize = new Size(S(520), 0);
            var form = root.FindForm();
            // Enlarges the window only when it is below 1204×700 scaled, then recentres it.
            // Math.Max keeps the left and top edges inside the working area when the form is wider
            // or taller than the screen. For example, an area 1280 wide and a form 1300 wide give
            // an offset of -10, so the left edge is clamped.
            if (form != null && (form.ClientSize.Width < S(1204) || form.ClientSize.Height < S(700)))
            {
                form.ClientSize = new Size(Math.Max(form.ClientSize.Width, S(1204)), Math.Max(form.ClientSize.Height, S(700)));
                var area = Screen.FromControl(form).WorkingArea;
                form.Location = new Point(Math.Max(area.Left, area.Left + (area.Width - form.Width) / 2),
                                          Math.Max(area.Top, area.Top + (area.Height - form.Height) / 2));
            }
            // Reload clears pending, so unapplied picks are discarded each time the tab is shown.
            Reload();
        }

        void Reload()
        {
            int was = Math.Max(0, divas.SelectedIndex);
            pending.Clear();
            cat = Attire.LoadCatalog();
            slots = Attire.Slots(cat);
            outfits = Attire.Outfits(cat, Config.Load());
            current = Attire.Current(new Toml());

            divas.BeginUpdate();
            divas.Items.Clear();
            foreach (var s in slots) divas.Items.Add(s);
            divas.EndUpdate();
            divas.SelectedIndex = Math.Min(was, divas.Items.Count - 1);

            // Messages are checked in priority order: game not set up, no outfits at all, then no
            // mod pack catalog. When none applies, the status is empty.
            status.Text = !Paths.IsInstalled
                ? "Set up the game first (Setup tab)."
                : outfits.Count == 0
                    ? "No outfits installed yet: install the mod pack (Mod packs tab) or add costume mods (Mods tab)."
                    : cat.Divas.Count == 0
                        ? "No mod pack attire list found; showing your costume mods."
                        : "";
        }

        /// <summary>
        /// Null when nothing is selected; ShowCards and ResetSlot both bail out on null.
        /// </summary>
        Attire.Slot? Selected => divas.SelectedItem as Attire.Slot;

        /// <summary>What this slot is wearing right now: his 4 costume ids in game order.</summary>
        int[]? Wearing(int edit)
            => pending.TryGetValue(edit, out var p) ? p : current.TryGetValue(edit, out var c) ? c : null;

        /// <summary>Everything this slot could wear: his own costumes plus the ones borrowable.
        /// Slot 0 (any) takes everything that was not made for some one else.</summary>
        List<Attire.Outfit> Own(Attire.Slot s)
            => outfits.Where(o => o.Edit == s.Edit || o.Edit == 0 && o.FromMod).ToList();

        /// <summary>The game keeps 4 costumes per slot, but a slot with more, or one borrowing from the others, gives you extra ones.</summary>
        bool Editable(Attire.Slot s) => Own(s).Count > Attire.Colours || showAll.Checked;

        void DrawDiva(object? sender, DrawItemEventArgs e)
        {
            // The index is negative when the owner-draw list is empty.
            if (e.Index < 0) return;
            var s = (Attire.Slot)divas.Items[e.Index];
            bool sel = e.State.HasFlag(DrawItemState.Selected);
            using var bg = new SolidBrush(sel ? Render : Panel);
            e.Graphics.FillRectangle(bg, e.Bounds);
            if (sel) using (var bar = new SolidBrush(Accent)) e.Graphics.FillRectangle(bar, e.Bounds.X, e.Bounds.Y, 3, e.Bounds.Height);
            var font = divas.Font;
            // The right-hand tag reads "changed" while the slot has unapplied picks, and otherwise
            // shows the slot number. It is measured first so the name rectangle can leave room for
            // it.
            string id = pending.ContainsKey(s.Edit) ? "changed" : s.Edit.ToString();
            var subF = Theme.Font(8.5f); var sz = TextRenderer.MeasureText(id, subF);
            var flags = TextFormatFlags.GlyphOverhangPadding | TextFormatFlags.NoPrefix
                        | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
            // The name gets the row width minus the tag and 24 scaled pixels of margin, and
            // EndEllipsis trims longer names.
            TextRenderer.DrawText(e.Graphics, s.Name, font, new Rectangle(e.Bounds.X + S(12), e.Bounds.Y, e.Bounds.Width - sz.Width - S(24), e.Bounds.Height),
                Ink, flags);
            TextRenderer.DrawText(e.Graphics, id, subF,
                new Rectangle(e.Bounds.Right - sz.Width - S(8), e.Bounds.Y, sz.Width, e.Bounds.Height),
                pending.ContainsKey(s.Edit) ? Accent : Muted, flags);
        }

        // --- The card grid ---

        void ShowCards()
        {
            cards.SuspendLayout();
            // The copy with ToList is needed because disposing a child removes it from
            // cards.Controls during the loop.
            foreach (Control c in cards.Controls.Cast<Control>().ToList()) c.Dispose();
            cards.Controls.Clear();

            var s = Selected;
            // ResumeLayout must pair with the SuspendLayout above, even on this early exit.
            if (s == null) { cards.ResumeLayout(); return; }
            var wear = Wearing(s.Edit);
            bool edit = Editable(s);
            colourBar.Visible = edit;   // an ordinary slot has no choice left to make
            for (int c = 0; c < colourBtns.Count; c++)
            {
                ((FlatButton)colourBtns[c]).Kind = c == colour ? BtnKind.Active : BtnKind.Normal;
                colourBtns[c].Invalidate();
            }
            colourNote.Text = $"Click an outfit to set it as colour {colour + 1} (the 4 colours you cycle through in the game).";
            head.Text = $"{s.Name}   ·   created wrestler slot {s.Edit}";

            // The slot's own outfits come first, then costume mods filed under 0. With show-all
            // ticked, every outfit matching neither rule is appended after them.
            var list = Own(s).Where(o => o.Edit == s.Edit)
                             .Concat(Own(s).Where(o => o.Edit == 0 && o.FromMod)).ToList(); // his own first, then anyone's
            if (showAll.Checked)
                list = list.Concat(outfits.Where(o => o.Edit != s.Edit && !(o.Edit == 0 && o.FromMod))).ToList();

            // Whatever she is wearing has to show up, even if its mod is switched off.
            if (wear != null)
                foreach (var id in wear.Distinct().Reverse())
                    if (!list.Any(o => o.Id == id))
                        list.Insert(0, outfits.FirstOrDefault(o => o.Id == id) ?? new Attire.Outfit(id, s.Edit, $"Costume {id} (not installed)", null, false));

            // Worn ids missing from the list were inserted at the front in reverse, so they end up
            // in colour order. For example, wear {7,3,7,9} gives distinct ids 7,3,9; inserting 9,
            // then 3, then 7 at index 0 yields 7,3,9.
            foreach (var o in list)
                cards.Controls.Add(Card(s, o, wear, edit));

            // The hint appears only when no choice is possible, explaining why clicks do nothing.
            if (!edit && !showAll.Checked)
                cards.Controls.Add(new Label
                {
                    Text = "This slot has " + Own(s).Count + " outfit(s), all shown in its 4 colours (badges below). "
                         + "Tick \"Show every installed costume\" below to borrow another one, or add costume mods in the Mods tab.",
                    ForeColor = Muted, AutoSize = true, MaximumSize = new Size(S(CardW), 0),
                    Margin = new Padding(8, 8, 8, 8),
                });

            cards.ResumeLayout();
        }

        Control Card(Attire.Slot s, Attire.Outfit o, int[]? wear, bool edit)
        {
            bool isDefault = s.Default == o.Id;
            // These are the 0-based colours this outfit fills. For example, wear {5,5,8,5} and id
            // 5 give [0,1,3], shown on the badge as "colour 1, 2, 4".
            var inWear = wear == null ? new List<int>() : Enumerable.Range(0, Attire.Colours).Where(c => wear[c] == o.Id).ToList();
            // The accent marks a worn outfit only when its slot has unapplied picks; a saved
            // wearer gets the purple Now border instead.
            bool changed = pending.ContainsKey(s.Edit) && inWear.Count > 0;
            var border = changed ? Accent : inWear.Count > 0 ? Now : Line;

            // The outer panel is painted in the border colour, and its 2-pixel padding lets it
            // show as a frame around the inner panel.
            var card = new Panel { Width = S(CardW + 4), Height = S(PicH + 96), BackColor = border, Margin = new Padding(S(8)), Padding = new Padding(S(2)), Cursor = Cursors.Hand };
            var inner = new Panel { Dock = DockStyle.Fill, BackColor = Panel };
            var pic = new PictureBox { Dock = DockStyle.Top, Height = S(PicH), BackColor = Render,
                                       SizeMode = PictureBoxSizeMode.Zoom, Image = Load(o.Preview) };
            var name = new Label { Text = o.Label, ForeColor = Ink, Font = Theme.Font(9.5f, true),
                                   Location = new Point(S(10), S(206)), Size = new Size(S(280), S(36)), AutoEllipsis = true, UseMnemonic = false };
            var tags = new List<string> { "costume " + o.Id };
            if (o.FromMod) tags.Add("costume mod");
            else if (o.Edit != s.Edit && o.Edit != 0) tags.Add("from " + slots.FirstOrDefault(x => x.Edit == o.Edit)?.Name);
            if (isDefault) tags.Add("default");
            var sub = new Label { Text = string.Join("  ·  ", tags), ForeColor = Muted, Font = Theme.Mono(8.5f),
                                  Location = new Point(S(10), S(244)), AutoSize = true };
            inner.Controls.Add(sub);
            inner.Controls.Add(name);
            if (inWear.Count > 0)
            {
                var badge = new Label
                {
                    Text = (changed ? "PICKED (not applied)" : "WEARING")
                           + "  ·  colour " + string.Join(", ", inWear.Select(c => c + 1)),
                    ForeColor = changed ? Accent : Now,
                    Font = Theme.Font(8, true), AutoSize = true, Location = new Point(S(10), S(264)),
                };
                inner.Controls.Add(badge);
            }
            inner.Controls.Add(pic);
            card.Controls.Add(inner);
            // Non-editable cards keep their click handler; Pick then explains why nothing changed.
            if (!edit) card.Cursor = Cursors.Default;
            // Clicks on child controls do not reach the parent, so each visible part gets the
            // handler. The badge is not in this list.
            foreach (Control c in new Control[] { card, inner, pic, name, sub })
                c.Click += (_, _) => Pick(s, o.Id);
            return card;
        }

        Image Load(string? path)
        {
            // A null path shares the empty-string key, so all missing previews reuse one
            // placeholder.
            string key = path ?? "";
            if (imgCache.TryGetValue(key, out var cached)) return cached;
            try
            {
                if (path != null)
                {
                    // A preview that does not decode must not take the Attire tab down with it.
                    using var f = File.OpenRead(path); using var img = Image.FromStream(f);
                    // Image.FromStream needs its stream kept open, so a Bitmap copy is cached and
                    // the stream and decoded image are released.
                    return imgCache[key] = new Bitmap(img);
                }
            }
            catch { }
            // Any failure, or a null path, caches the placeholder under that key, so a broken file
            // is not read again.
            return imgCache[key] = Placeholder();
        }

        static Image Placeholder()
        {
            var bmp = new Bitmap(CardW, PicH);
            // A fixed 96 dpi keeps the text drawn at the bitmap's nominal pixel size.
            bmp.SetResolution(96, 96);
            using var g = Graphics.FromImage(bmp);
            g.Clear(Render);
            var font = Theme.Font(10, false);
            TextRenderer.DrawText(g, "No preview", font, new Rectangle(0, 0, CardW, PicH), Theme.Faint,
                                  TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return bmp;
        }

        /// <summary>Picking an outfit puts it in the colour selected above.</summary>
        void Pick(Attire.Slot s, int id)
        {
            // When the slot has nothing extra to choose from, the click only reports why.
            if (!Editable(s))
            {
                status.ForeColor = Muted;
                status.Text = $"{s.Name} has {Own(s).Count} outfit(s): all are already in the 4 colours.";
                return;
            }
            SetColour(s, colour, id);
            Changed();
        }

        void SetColour(Attire.Slot s, int c, int id)
        {
            // The slot's current four ids are cloned so that arrays held in current are never
            // changed in place. A slot with no record starts as the picked id in every colour.
            var next = (int[])(Wearing(s.Edit) ?? Enumerable.Repeat(id, Attire.Colours).ToArray()).Clone();
            next[c] = id;
            // For example, saved {4,4,6,6} with 9 picked into colour 2 gives pending {4,9,6,6}.
            // Picking 4 there again matches the saved array, so the entry is dropped.
            if (current.TryGetValue(s.Edit, out var now) && now.SequenceEqual(next)) pending.Remove(s.Edit);
            else pending[s.Edit] = next;
        }

        void ResetSlot()
        {
            var s = Selected; if (s == null) return;
            // Only colour 1 is reset to the default; the other three colours keep their current
            // ids.
            if (s.Default is not int d) { status.Text = "No default outfit known for this slot (mod pack not installed?)."; return; }
            SetColour(s, 0, d);
            Changed();
        }

        void ResetAll()
        {
            int n = 0;
            // Every slot with a known default gets it in colour 1. Slots without one are skipped,
            // and n counts how many were set.
            foreach (var s in slots.Where(s => s.Default != null))
            {
                SetColour(s, 0, (int)s.Default!); n++;
            }
            if (n == 0) { status.Text = "No mod pack attire list found, nothing to reset to."; return; }
            Changed();
        }

        void Changed()
        {
            status.Text = pending.Count == 0 ? "" : $"{pending.Count} change(s) not applied yet: press Apply.";
            status.ForeColor = pending.Count == 0 ? Muted : Accent;
            // Redraws the diva list so "changed" tags appear or disappear, and the grid is rebuilt
            // so borders and badges follow.
            divas.Invalidate();
            ShowCards();
        }

        void Apply()
        {
            if (pending.Count == 0) { status.Text = "Nothing to apply."; return; }
            try
            {
                // Attire.Apply returns the backup file path; a failure leaves pending intact so
                // the user can retry.
                string backup = Attire.Apply(pending);
                // The count is taken before Reload, because Reload clears pending.
                int n = pending.Count;
                Reload();
                status.ForeColor = Muted;
                // Only the backup folder's name and the file name are shown, not the full path.
                status.Text = $"Saved {n} pick(s). Old settings backed up in {Path.GetFileName(Attire.BackupDir)}\\{Path.GetFileName(backup)}.";
            }
            catch (Exception e) { status.ForeColor = Accent; status.Text = "Could not save: " + e.Message; }
        }
    }
}
