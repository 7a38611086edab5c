/*
 * Shows a read-only log of incoming text and a status strip of satellite count, position,
 * precision and date/time. Each public setter may be called from any thread: off the UI thread it
 * re-invokes itself through Control.Invoke, which blocks the caller until the UI thread runs it.
 * The log is bounded, dropping its oldest lines first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Nmea0183Device {
    public class FormStatus : Form {
        public FormStatus() {
            InitializeComponent();
            this.Text = "NMEA 0183 " + SynoLix.Languages.TranslateText("Status");
        }

        private delegate void delegate_AddText(string line);
        public void AddText(string line) {
            // Text that arrives while the form is closing is dropped.
            if (this.Disposing || this.IsDisposed) {
                return;
            }
            if (this.InvokeRequired) {
                // Failures of the cross-thread call, such as the form closing mid-call, are
                // swallowed so the caller keeps running.
                try {
                    var d = new delegate_AddText(AddText);
                    this.Invoke(d, line);
                }
                catch {
                }
                return;
            }
            var lines = TbDump.Lines;
            // Splitting on each character alone turns "\r\n" into an extra empty line.
            var newLines = line.Split(new[] { '\r', '\n' });
            // Under 180 total lines the array grows; otherwise old lines shift out. For example,
            // 178 lines plus 2 new gives 180, so the length stays 178, the first 2 drop and the
            // new ones fill the last 2 slots.
            if (lines.Length + newLines.Length < 180) {
                Array.Resize(ref lines, lines.Length + newLines.Length);
            }
            else {
                Array.Copy(lines, newLines.Length, lines, 0, lines.Length - newLines.Length);
            }
            Array.Copy(newLines, 0, lines, lines.Length - newLines.Length, newLines.Length);

            TbDump.Lines = lines;
            TbDump.SelectionStart = TbDump.Text.Length;
            TbDump.ScrollToCaret();
        }

        private delegate void delegate_SetPosition(SynoLix.EarthPosition pos, float precision, int numSats);
        public void SetPosition(SynoLix.EarthPosition pos, float precision, int numSats) {
            if (this.InvokeRequired) {
                var d = new delegate_SetPosition(SetPosition);
                this.Invoke(d, pos, precision, numSats);
                return;
            }
            stsPosition.Text = pos.ToString();
            // A precision of zero or less shows "-" instead of a DOP value.
            if (precision > 0) {
                stsPrecision.Text = "DOP: " + precision.ToString();
            }
            else {
                stsPrecision.Text = "-";
            }
            stsSatellites.Text = "satellites: " + numSats;
        }

        private delegate void delegate_SetDateTime(DateTime dt);
        public void SetDateTime(DateTime dt) {
            if (this.InvokeRequired) {
                var d = new delegate_SetDateTime(SetDateTime);
                this.Invoke(d, dt);
                return;
            }
            stsDateTime.Text = dt.ToString();
        }
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            TbDump = new TextBox();
            statusStrip1 = new StatusStrip();
            stsSatellites = new ToolStripStatusLabel();
            stsPosition = new ToolStripStatusLabel();
            stsPrecision = new ToolStripStatusLabel();
            stsDateTime = new ToolStripStatusLabel();
            statusStrip1.SuspendLayout();
            SuspendLayout();
            TbDump.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            TbDump.Location = new Point(12, 12);
            TbDump.Multiline = true;
            TbDump.Name = "TbDump";
            TbDump.ReadOnly = true;
            TbDump.Size = new Size(382, 124);
            TbDump.TabIndex = 0;
            statusStrip1.Items.AddRange(new ToolStripItem[] { stsSatellites, stsPosition, stsPrecision, stsDateTime });
            statusStrip1.Location = new Point(0, 139);
            statusStrip1.Name = "statusStrip1";
            statusStrip1.Size = new Size(406, 22);
            statusStrip1.TabIndex = 1;
            statusStrip1.Text = "statusStrip1";
            stsSatellites.BorderSides = ToolStripStatusLabelBorderSides.Right;
            stsSatellites.Name = "stsSatellites";
            stsSatellites.Size = new Size(66, 17);
            stsSatellites.Text = "satellites: 0";
            stsPosition.BorderSides = ToolStripStatusLabelBorderSides.Right;
            stsPosition.Name = "stsPosition";
            stsPosition.Size = new Size(52, 17);
            stsPosition.Text = "position:";
            stsPrecision.BorderSides = ToolStripStatusLabelBorderSides.Right;
            stsPrecision.Name = "stsPrecision";
            stsPrecision.Size = new Size(77, 17);
            stsPrecision.Text = "precision: 0 m";
            stsDateTime.Name = "stsDateTime";
            stsDateTime.Size = new Size(29, 17);
            stsDateTime.Text = "date";
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(406, 161);
            Controls.Add(statusStrip1);
            Controls.Add(TbDump);
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            Name = "FormStatus";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "NMEA 0183 Status";
            statusStrip1.ResumeLayout(false);
            statusStrip1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #region [.controls.]
        private IContainer components;
        private TextBox TbDump;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel stsSatellites;
        private ToolStripStatusLabel stsPrecision;
        private ToolStripStatusLabel stsPosition;
        private ToolStripStatusLabel stsDateTime;
        #endregion
    }
}
