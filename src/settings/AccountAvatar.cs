/*
 * Draws a round account avatar on a 24-unit design grid scaled to the control's smaller side.
 * SetIdentity picks a fill from the preset table by the session's avatar id and stores whether the
 * user is signed in. OnPaint then fills the circle and draws either the app icon (only when a
 * preset fill is set) or an outlined person glyph. A blue check badge is added when signed in. The
 * icon bitmap is created on first paint and released in Dispose.
 */
using VelleTix.utils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace VelleTix.settings {
    internal sealed class AccountAvatar : Control {
        private static readonly Dictionary<string, Color> PresetColors = new Dictionary<string, Color>{{"sheep",Color.FromArgb(246,235,216)},{"sky",Color.FromArgb(229,238,251)},{"mint",Color.FromArgb(227,243,233)},{"peach",Color.FromArgb(248,230,223)},{"lilac",Color.FromArgb(238,231,250)},{"gray",Color.FromArgb(237,240,244)}};
        private static readonly Color Blue=Color.FromArgb(62,106,159), Neutral=Color.FromArgb(103,117,133);
        private Color presetFill=Color.Empty; private Bitmap sheep; private bool signedIn;
        internal AccountAvatar(){ SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true); BackColor=Color.White; TabStop=false; AccessibleRole=AccessibleRole.Graphic; AccessibleName="默认头像"; }
        internal void SetIdentity(CloudSession session, bool authenticated){
            var next=Color.Empty;
            // A null session, null id or unknown id falls back to the "sheep" colour. Signed-out
            // users keep Color.Empty, which later selects the outline glyph.
            if(authenticated){ string id=session==null?null:session.AvatarId; if(id==null || !PresetColors.TryGetValue(id,out next)) next=PresetColors["sheep"]; }
            // Repaints only when the sign-in state or the fill actually changed.
            if(signedIn==authenticated && presetFill==next) return; signedIn=authenticated; presetFill=next; Invalidate();
        }
        protected override void Dispose(bool disposing){ if(disposing){ sheep?.Dispose(); sheep=null; } base.Dispose(disposing); }
        protected override void OnPaint(PaintEventArgs e){
            // Diameter leaves a 1 px margin. For example, a 30×26 control gives d=24, and anything
            // with d≤2 paints nothing.
            var g=e.Graphics; g.SmoothingMode=SmoothingMode.AntiAlias; float d=Math.Min(Width,Height)-2; if(d<=2)return;
            var r=new RectangleF((Width-d)/2f,(Height-d)/2f,d,d); using(var fill=new SolidBrush(signedIn?presetFill:Color.FromArgb(239,242,246))) g.FillEllipse(fill,r);
            // One grid unit in pixels: d=24 gives s=1, d=48 gives s=2.
            float s=d/24f;
            // The icon fills the central 16 units, inset 4 on each side. If CreateIconImage
            // returns null, it is retried on the next paint.
            if(!presetFill.IsEmpty){ if(sheep==null) sheep=FormChrome.CreateIconImage(FormChrome.AppIcon); if(sheep!=null){ g.InterpolationMode=InterpolationMode.HighQualityBicubic; g.DrawImage(sheep,new RectangleF(r.X+4*s,r.Y+4*s,16*s,16*s)); } }
            else using(var pen=new Pen(Neutral,1.65f*s){StartCap=LineCap.Round,EndCap=LineCap.Round}){ g.DrawEllipse(pen,r.X+9*s,r.Y+5*s,6*s,6*s); g.DrawArc(pen,r.X+6*s,r.Y+13*s,12*s,9*s,195,150); }
            if(signedIn){
                // The badge is 8 units wide and sits in the bottom-right corner of the circle's
                // bounding square.
                float x=r.Right-8*s,y=r.Bottom-8*s;
                // The ring is drawn in BackColor so the badge stands apart from the avatar fill.
                using(var bg=new SolidBrush(Blue)) using(var ring=new Pen(BackColor,1.3f*s)) using(var check=new Pen(Color.White,1.25f*s){StartCap=LineCap.Round,EndCap=LineCap.Round,LineJoin=LineJoin.Round}){
                    g.FillEllipse(bg,x,y,8*s,8*s); g.DrawEllipse(ring,x,y,8*s,8*s); g.DrawLines(check,new[]{new PointF(x+2*s,y+4*s),new PointF(x+3.4f*s,y+5.3f*s),new PointF(x+6*s,y+2.7f*s)});
                }
            }
        }
    }
}
