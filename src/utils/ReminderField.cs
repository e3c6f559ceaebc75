/*
 * Edits either the date part or the time-of-day part of one DateTime through a masked text box,
 * with a button that opens a drop-down calendar or a list of 15-minute slots. Typed text is parsed
 * whenever the mask is complete and again when focus leaves. Programmatic sets and picker choices
 * write back through SyncText, whose syncing flag stops that write from being parsed again. Accept
 * is where user input replaces the value, and ValueChanged fires only when the edited part
 * differs. Each drop-down is kept in a list so it can be disposed after it closes or when the
 * control is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;

namespace VelleTix.utils
{
    internal sealed class ReminderField : UserControl
    {
        private readonly bool dateMode;private readonly MaskedTextBox input;private readonly ToolIconButton picker;private readonly NoteTheme theme;private readonly Font inputFont;
        private readonly List<ToolStripDropDown> menus=new List<ToolStripDropDown>();
        /// <summary>
        /// popup is the drop-down currently open, or null. releasing is set during Dispose so that
        /// Closed handlers do not queue a second disposal.
        /// </summary>
        private ToolStripDropDown popup;private bool releasing;private DateTime value;public event EventHandler ValueChanged;
        /// <summary>
        /// syncing stops TextChanged from parsing while SyncText writes the text. invalid turns the
        /// border red in OnPaint until a good value is accepted or synced.
        /// </summary>
        private float DpiScale{get{return DeviceDpi/96f;}}private bool syncing;private bool invalid;
        public ReminderField(bool dateMode,NoteTheme theme)
        {
            this.dateMode=dateMode;this.theme=theme;value=DateTime.Now;BackColor=Color.White;
            SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
            inputFont=new Font("Microsoft YaHei UI",9.5F);
            // The backslash makes the colon a literal character rather than a mask time-separator
            // placeholder, so the text always reads like 09:05.
            input=new MaskedTextBox(dateMode?"0000-00-00":"00\\:00"){Culture=CultureInfo.InvariantCulture,BorderStyle=BorderStyle.None,BackColor=Color.FromArgb(248,250,252),ForeColor=Color.FromArgb(43,47,54),Font=inputFont,PromptChar='_',HidePromptOnLeave=true,AccessibleName=dateMode?"提醒日期，格式为年-月-日":"提醒时间，24小时制",TabStop=true};
            picker=new ToolIconButton{IconId=dateMode?"calendar":"clock",Theme=theme,BackColor=input.BackColor,AccessibleName=dateMode?"打开日历":"选择时间"};
            picker.Click+=delegate{OpenPicker();};
            // Half-typed text leaves value unchanged until the mask is complete or Commit runs on
            // focus loss.
            input.TextChanged+=delegate{DateTime parsed;if(!syncing&&input.MaskCompleted&&TryRead(out parsed))Accept(parsed);};
            // A failed commit on focus loss keeps the typed text and the red border, and value
            // stays as it was.
            input.GotFocus+=delegate{Invalidate();};input.LostFocus+=delegate{Commit();Invalidate();};
            input.KeyDown+=InputKeyDown;Controls.Add(input);Controls.Add(picker);Resize+=delegate{LayoutInput();};
            EnabledChanged+=delegate{Invalidate();};
            Height=40;SyncText();
        }
        /// <summary>
        /// The setter raises no ValueChanged event. An equal value returns early, so text being
        /// edited is not overwritten.
        /// </summary>
        public DateTime Value{get{return value;}set{if(this.value==value)return;this.value=value;SyncText();}}
        public void SyncText(){syncing=true;try{input.Text=value.ToString(dateMode?"yyyy-MM-dd":"HH:mm",CultureInfo.InvariantCulture);invalid=false;}finally{syncing=false;}Invalidate();}
        private bool TryRead(out DateTime parsed)
        {
            // An incomplete mask or a text such as 25:00 fails here, and the caller decides
            // whether to mark the field invalid.
            if(!input.MaskCompleted){parsed=default(DateTime);return false;}
            if(!DateTime.TryParseExact(input.Text,dateMode?"yyyy-MM-dd":"HH:mm",CultureInfo.InvariantCulture,DateTimeStyles.None,out parsed))return false;
            // Dates outside the DateTimePicker range are rejected so MonthCalendar.SetDate can
            // take the value. Date mode keeps the current time of day and replaces only the date.
            if(dateMode){bool inRange=parsed>=DateTimePicker.MinimumDateTime&&parsed<=DateTimePicker.MaximumDateTime;parsed=parsed.Add(value.TimeOfDay);return inRange;}
            // Time mode keeps the stored date: if value is 10:00 and the user types 07:30, the
            // result is 07:30 on the same day.
            parsed=value.Date.Add(parsed.TimeOfDay);return true;
        }
        public bool Commit()
        {
            // A disabled field reports success without parsing, so it never blocks the caller.
            if(!Enabled)return true;
            // On failure value is untouched and false is returned, so the caller can refuse to go
            // on.
            DateTime parsed;if(!TryRead(out parsed)){invalid=true;Invalidate();return false;}Accept(parsed);return true;
        }
        /// <summary>
        /// changed compares only the part this field edits, so in time mode a date-only shift
        /// replaces value without raising the event.
        /// </summary>
        private void Accept(DateTime parsed){bool changed=dateMode?parsed.Date!=value.Date:parsed.TimeOfDay!=value.TimeOfDay;value=parsed;invalid=false;Invalidate();if(changed&&ValueChanged!=null)ValueChanged(this,EventArgs.Empty);}
        private void InputKeyDown(object sender,KeyEventArgs e)
        {
            // F4 or Alt+Down opens the picker, as in a combo box. The key is suppressed so the
            // mask does not act on it.
            if(e.KeyCode==Keys.F4||(e.Alt&&e.KeyCode==Keys.Down)){e.SuppressKeyPress=true;OpenPicker();return;}
            if(e.KeyCode!=Keys.Up&&e.KeyCode!=Keys.Down)return;
            int step=e.KeyCode==Keys.Up?1:-1;int start=input.SelectionStart;DateTime candidate=value;
            // AddYears and the related methods throw past DateTime's range; the catch drops that
            // step. The finally block suppresses every Up or Down, so the mask never moves the
            // caret for them.
            try
            {
                // The caret picks the unit. In yyyy-MM-dd, positions 0 to 3 step the year, 4 to 6
                // the month, and 7 or later the day. In HH:mm, 0 to 2 step the hour and 3 or later
                // the minute. AddMonths clamps the day, so the 31st moved into a shorter month
                // lands on that month's last day.
                candidate=dateMode?(start<4?value.AddYears(step):(start<7?value.AddMonths(step):value.AddDays(step))):(start<3?value.AddHours(step):value.AddMinutes(step));
                // Time mode wraps within the day: stepping past midnight keeps the date.
                if(!dateMode)candidate=value.Date.Add(candidate.TimeOfDay);
                // Out-of-range dates are dropped so the calendar's SetDate can always take value.
                if(dateMode&&(candidate<DateTimePicker.MinimumDateTime||candidate>DateTimePicker.MaximumDateTime))return;
                // Accept does not touch the text, so SyncText rewrites it to match.
                Accept(candidate);SyncText();
                // Reselects the stepped segment so repeated presses keep changing it: 4 characters
                // from 0 for the year, otherwise 2 characters from 5 or 8, or from 0 or 3 in time
                // mode.
                input.Select(dateMode?(start<4?0:(start<7?5:8)):(start<3?0:3),dateMode&&start<4?4:2);
            }
            catch(ArgumentOutOfRangeException){}finally{e.SuppressKeyPress=true;}
        }
        private void LayoutInput()
        {
            // At 144 dpi the scale is 1.5: the button is 36 px, the left gap is 13 px and the
            // right margin 7 px after truncation.
            int size=(int)(24*DpiScale),gap=(int)(9*DpiScale),right=(int)(5*DpiScale);picker.IconSize=18;
            picker.Bounds=new Rectangle(Width-size-right,(Height-size)/2,size,size);
            // The input is centred vertically and stretches to 3 scaled pixels before the button,
            // but is never narrower than 30.
            input.SetBounds(gap,Math.Max(0,(Height-input.PreferredHeight)/2),Math.Max(30,picker.Left-gap-(int)(3*DpiScale)),input.PreferredHeight);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
            // The child backgrounds are reset on each paint so they match the box when Enabled
            // changes.
            Color fill=Enabled?Color.FromArgb(248,250,252):Color.FromArgb(246,247,249);input.BackColor=picker.BackColor=fill;
            // The rectangle is one pixel smaller than the control so the right and bottom edges of
            // the outline are not clipped. The corner argument scales with DPI and is never below
            // 5.
            using(GraphicsPath path=TodoListForm.Rounded(new Rectangle(0,0,Width-1,Height-1),Math.Max(5,(int)(8*DpiScale))))
            {
                using(SolidBrush brush=new SolidBrush(fill)) e.Graphics.FillPath(brush,path);
                // The invalid red takes precedence over the focus colour, and the focus colour
                // takes precedence over the resting grey.
                using(Pen pen=new Pen(invalid?Color.FromArgb(204,83,72):(ContainsFocus?theme.IconHover:Color.FromArgb(228,233,239)))) e.Graphics.DrawPath(pen,path);
            }
        }
        internal void OpenPicker()
        {
            // A second call while a popup is open closes it, so the button toggles.
            if(!Enabled)return;if(popup!=null){popup.Close();return;}
            var menu=new ToolStripDropDown{Padding=new Padding(7),BackColor=Color.White,AutoClose=true};
            // The menu is tracked so Dispose can reach it even if it never closes.
            menus.Add(menu);popup=menu;
            if(dateMode)
            {
                // The field's font sizes the calendar; at 9.5 pt Mono also draws its day grid, which it drops at 9 pt.
                var calendar=new MonthCalendar{MaxSelectionCount=1,ShowTodayCircle=false,Margin=Padding.Empty,Font=inputFont};calendar.SetDate(value.Date);
                // Picking a day keeps the current time of day and closes the popup.
                calendar.DateSelected+=delegate(object sender,DateRangeEventArgs e){Accept(e.Start.Date.Add(value.TimeOfDay));SyncText();menu.Close();};AddPickerContent(menu,calendar);
            }
            else
            {
                var times=new ListBox{BorderStyle=BorderStyle.None,DrawMode=DrawMode.OwnerDrawFixed,ItemHeight=(int)(30*DpiScale),IntegralHeight=false,Size=new Size(Math.Max((int)(140*DpiScale),Width-14),(int)(210*DpiScale)),Font=inputFont};
                // 96 slots of 15 minutes cover 00:00 to 23:45. The base day is used only for
                // formatting.
                for(int i=0;i<96;i++)times.Items.Add(new DateTime(2000,1,1).AddMinutes(i*15).ToString("HH:mm",CultureInfo.InvariantCulture));
                // The selected slot is the one at or before the current time: 14:37 gives
                // 14*4+37/15 = 58, which is 14:30. Two earlier rows stay visible above it.
                times.SelectedIndex=value.Hour*4+value.Minute/15;times.TopIndex=Math.Max(0,times.SelectedIndex-2);
                times.DrawItem+=delegate(object sender,DrawItemEventArgs e)
                {
                    if(e.Index<0)return;bool selected=(e.State&DrawItemState.Selected)!=0;
                    using(SolidBrush brush=new SolidBrush(selected?Color.FromArgb(234,241,250):Color.White))e.Graphics.FillRectangle(brush,e.Bounds);
                    Rectangle text=Rectangle.Inflate(e.Bounds,-10,0);TextRenderer.DrawText(e.Graphics,times.Items[e.Index].ToString(),inputFont,text,selected?theme.IconHover:Color.FromArgb(43,47,54),TextFormatFlags.VerticalCenter);
                };
                // Index 58 becomes 870 minutes on the current date, which is 14:30.
                Action choose=delegate{if(times.SelectedIndex<0)return;Accept(value.Date.AddMinutes(times.SelectedIndex*15));SyncText();menu.Close();};
                times.Click+=delegate{choose();};
                times.KeyDown+=delegate(object sender,KeyEventArgs e){if(e.KeyCode==Keys.Return){e.SuppressKeyPress=true;choose();}};
                AddPickerContent(menu,times);
            }
            // Disposal is deferred with BeginInvoke, so the menu is not disposed inside its own
            // Closed event. It is skipped while releasing, because Dispose already handles every
            // tracked menu.
            menu.Closed+=delegate{ReleaseKeyboardCapture(menu);if(popup==menu)popup=null;if(!releasing&&IsHandleCreated)BeginInvoke(new Action(delegate{menus.Remove(menu);menu.Dispose();}));};
            // The popup opens 4 px below the field's bottom-left corner.
            menu.Show(this,new Point(0,Height+4));
        }
        /// <summary>
        /// Mono keeps a closed drop-down as its keyboard capture and reads its handle on the next
        /// click, which throws once the menu is disposed; Windows has no such property.
        /// </summary>
        private static void ReleaseKeyboardCapture(ToolStripDropDown menu)
        {
            var capture=typeof(Application).GetProperty("KeyboardCapture",BindingFlags.NonPublic|BindingFlags.Static);
            // The capture is cleared only when it is this menu, so another control's capture is
            // left alone.
            if(capture!=null&&capture.GetValue(null)==menu)capture.SetValue(null,null);
        }
        private static void AddPickerContent(ToolStripDropDown menu,Control content)
        {
            // The calendar is sized to a single month, so the popup shows exactly one month.
            MonthCalendar calendar=content as MonthCalendar;if(calendar!=null)content.Size=calendar.SingleMonthSize;
            menu.Font=content.Font;Size size=content.Size;
            var host=new ToolStripControlHost(content){AutoSize=false,Font=content.Font,Size=size,Margin=Padding.Empty,Padding=Padding.Empty};
            // The client size is the content plus 7 px of padding on each side: 140x210 content
            // gives a 154x224 menu.
            menu.AutoSize=false;menu.Items.Add(host);menu.ClientSize=new Size(size.Width+menu.Padding.Horizontal,size.Height+menu.Padding.Vertical);
            // If the calendar changes size later, the host and the menu follow it.
            if(content is MonthCalendar)content.SizeChanged+=delegate{host.Size=content.Size;menu.ClientSize=new Size(content.Width+menu.Padding.Horizontal,content.Height+menu.Padding.Vertical);};
        }
        protected override void Dispose(bool disposing)
        {
            // releasing is set first so Closed handlers fired by these disposals queue no
            // BeginInvoke. The loop walks a copy of the list.
            if(disposing){releasing=true;foreach(ToolStripDropDown menu in menus.ToArray())menu.Dispose();menus.Clear();popup=null;}
            // The font is disposed only after base disposal has released the child controls that
            // use it.
            base.Dispose(disposing);if(disposing)inputFont.Dispose();
        }
    }
}
