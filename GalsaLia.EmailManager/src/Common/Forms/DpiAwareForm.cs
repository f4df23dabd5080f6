/*
 * A base WinForms form that tracks the DPI of its window, takes the bounds Windows suggests on
 * WM_DPICHANGED, and raises the overridable FixDpi hook inside a layout suspension so derived
 * forms can rescale their controls without repeated relayouts.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GalsaLia.EmailManager.Common.Helpers;
using static GalsaLia.EmailManager.Common.Helpers.Win32Api;

namespace GalsaLia.EmailManager.Common.Forms
{
    public class DpiAwareForm : Form
    {
        private IContainer components = null;
        private int dpi = GetDpiForSystem();
        private float dpiFactor = 1.0f;

        public DpiAwareForm()
        {
            InitializeComponent();
        }

        internal virtual void FixDpi() { }

        public int DPI
        {
            get
            {
                // A zero from the system query is retried lazily, preferring the window's own DPI
                // once a handle exists.
                if (dpi == 0) dpi = GetDPI();
                return dpi;
            }
            internal set
            {
                if (dpi != value)
                {
                    // The factor is the ratio of new to old DPI, so a move from 96 to 144 gives
                    // 1.5.
                    dpiFactor = (float)(value) / dpi;
                    dpi = value;
                    OnDpiChangedEvent();
                }
            }
        }
        public float DPIFactor => dpiFactor;

        private int GetDPI()
        {
            if (Handle != IntPtr.Zero) return GetDpiForWindow(Handle);
            return GetDpiForSystem();
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_DPICHANGED)
            {
                // LParam points to the rectangle suggested for the new DPI; bounds are applied
                // before DPI is set, so FixDpi sees the resized form.
                RECT rect = (RECT)Marshal.PtrToStructure(m.LParam, typeof(RECT));
                SetBounds(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
                // The low bits of WParam carry the new horizontal DPI.
                DPI = (int)(m.WParam.ToInt64() & 0x7FFF);
                // Returning here keeps the base handler from also processing the message.
                return;
            }
            base.WndProc(ref m);
        }

        private void OnDpiChangedEvent()
        {
            SuspendLayout();
            FixDpi();
            ResumeLayout(true);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // DpiAwareForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(254, 247);
            this.Name = "DpiAwareForm";
            this.Text = "DpiAwareForm";
            this.ResumeLayout(false);

        }
    }
}
