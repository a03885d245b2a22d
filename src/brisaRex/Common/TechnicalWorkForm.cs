/*
 * Two fixed dialogs announce maintenance work, and each copies an embedded font into unmanaged
 * memory in its constructor. Each applies that font to its message label when the form loads and
 * releases the font and the memory in Dispose. TechnicalDummyWorkForm shows whatever text its
 * caller passes in. TechnicalWorkForm builds its own message and adds a start-and-end interval
 * only while the current time lies inside a window set in its constructor.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using brisaRex.Properties;

namespace brisaRex.Common
{
    public class TechnicalDummyWorkForm : Form
    {
        //основной шрифт
        private readonly PrivateFontCollection _fonts = new PrivateFontCollection();
        private IntPtr _fontPtr;
        private string _errorString;

        private IContainer components;
        private Label labelInfoMessage;
        private Panel panel1;
        private Label label2;
        private Label label1;
        private Label label3;

        /// <summary>
        /// Конструктор формы с ошибкой
        /// </summary>
        public TechnicalDummyWorkForm(string availableText)
        {
            // InitializeComponent must run first, because label3 is created there and its text is
            // set just below.
            InitializeComponent();

            // load font    
            int fontLength = Resources.PTSansRegular.Length;
            byte[] fontdata = Resources.PTSansRegular;
            // AddMemoryFont takes a pointer and a length, not a managed array, so the embedded
            // font bytes are copied into unmanaged memory first. The collection reads that memory
            // while it is in use, so it is freed in Dispose.
            _fontPtr = Marshal.AllocCoTaskMem(fontLength);
            Marshal.Copy(fontdata, 0, _fontPtr, fontLength);
            _fonts.AddMemoryFont(_fontPtr, fontLength);

            label3.Text = availableText;
            // Kept so the Load handler can put the text back after switching the font.
            this._errorString = availableText;
        }

        /// <summary>
        /// Обработка загрузки формы
        /// </summary>
        private void TechnicalWorkFormLoad(object sender, EventArgs e)
        {
            // Uses the first family of the private collection, which holds the one font added in
            // the constructor. The size is taken from labelInfoMessage, not from label3's own
            // designer size.
            label3.Font = new Font(_fonts.Families[0], labelInfoMessage.Font.Size);
            label3.Text = _errorString;
        }

        private string ToExactDateString(DateTime? dateTime)
        {
            if (dateTime == null)
            {
                return null;
            }
            DateTime moscowTime = dateTime.Value.AddHours(3);
            return moscowTime.ToString("dd MMMM (HH:mm МСК)", new CultureInfo("ru-RU"));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The collection is disposed before the memory it reads from is freed, and zeroing the
            // pointer marks that memory as released.
            if (disposing)
            {
                _fonts.Dispose();
                Marshal.FreeCoTaskMem(_fontPtr);
                _fontPtr = IntPtr.Zero;
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(TechnicalDummyWorkForm));
            this.labelInfoMessage = new Label();
            this.panel1 = new Panel();
            this.label2 = new Label();
            this.label1 = new Label();
            this.label3 = new Label();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // labelInfoMessage
            // 
            this.labelInfoMessage.AutoSize = true;
            this.labelInfoMessage.BackColor = Color.Transparent;
            this.labelInfoMessage.Font = new Font("Tahoma", 15.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.labelInfoMessage.ForeColor = Color.FromArgb(60, 78, 99);
            this.labelInfoMessage.Location = new Point(12, 138);
            this.labelInfoMessage.MaximumSize = new Size(633, 0);
            this.labelInfoMessage.Name = "labelInfoMessage";
            this.labelInfoMessage.Size = new Size(0, 25);
            this.labelInfoMessage.TabIndex = 7;
            // 
            // panel1
            // 
            this.panel1.BackgroundImage = Resources.technical_work_bg;
            this.panel1.BackgroundImageLayout = ImageLayout.Stretch;
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.label3);
            this.panel1.Location = new Point(-10, -14);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(671, 520);
            this.panel1.TabIndex = 11;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.BackColor = Color.Transparent;
            this.label2.Font = new Font("Tahoma", 14F);
            this.label2.ForeColor = Color.FromArgb(60, 78, 99);
            this.label2.Location = new Point(12, 354);
            this.label2.MaximumSize = new Size(633, 0);
            this.label2.Name = "label2";
            this.label2.Size = new Size(624, 161);
            this.label2.TabIndex = 12;
            this.label2.Text = resources.GetString("label2.Text");
            this.label2.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.BackColor = Color.Transparent;
            this.label1.Font = new Font("Tahoma", 15.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.label1.ForeColor = Color.FromArgb(60, 78, 99);
            this.label1.Location = new Point(176, 150);
            this.label1.MaximumSize = new Size(633, 0);
            this.label1.Name = "label1";
            this.label1.Size = new Size(270, 25);
            this.label1.TabIndex = 11;
            this.label1.Text = "Уважаемые пользователи!";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.BackColor = Color.Transparent;
            this.label3.Font = new Font("Tahoma", 14F);
            this.label3.ForeColor = Color.FromArgb(60, 78, 99);
            this.label3.Location = new Point(12, 221);
            this.label3.MaximumSize = new Size(633, 0);
            this.label3.Name = "label3";
            this.label3.Size = new Size(600, 69);
            this.label3.TabIndex = 10;
            this.label3.Text = "В связи с проведением технических работ возможны сложности с доступом к приложению Talneren 1.7. Приносим извинения за временные неудобства.";
            // 
            // TechnicalDummyWorkForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackgroundImageLayout = ImageLayout.Stretch;
            this.ClientSize = new Size(661, 505);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.labelInfoMessage);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TechnicalDummyWorkForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Технические работы";
            this.Load += new EventHandler(this.TechnicalWorkFormLoad);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }

    public class TechnicalWorkForm : Form
    {
        //основной шрифт
        private readonly PrivateFontCollection _fonts = new PrivateFontCollection();
        private IntPtr _fontPtr;
        private readonly string _errorString;

        private IContainer components;
        private Label labelInfoMessage;

        public TechnicalWorkForm()
        {
            InitializeComponent();

            // load font    
            int fontLength = Resources.PTSansRegular.Length;
            byte[] fontdata = Resources.PTSansRegular;
            _fontPtr = Marshal.AllocCoTaskMem(fontLength);
            Marshal.Copy(fontdata, 0, _fontPtr, fontLength);
            _fonts.AddMemoryFont(_fontPtr, fontLength);

            DateTime utcNow = DateTime.Now.ToUniversalTime();
            DateTime? start = new DateTime(2016, 1, 14, 15, 0, 0, DateTimeKind.Utc);
            DateTime? end = new DateTime(2016, 1, 17, 18, 0, 0, DateTimeKind.Utc);

            // Outside the window both bounds become null, so ToExactDateString returns null for
            // each and no interval is shown; inside it both stay set.
            if (!(start.Value <= utcNow && utcNow <= end.Value))
            {
                start = null;
                end = null;
            }
            string startMoscowString = this.ToExactDateString(start);
            string endMoscowString = this.ToExactDateString(end);
            // Inside the window this gives " с <start> по <end>", with each bound formatted by
            // ToExactDateString; outside it the result is an empty string.
            string timeIntervalTo = string.Format(
                "{0}{1}",
                string.IsNullOrEmpty(startMoscowString) ? "" : string.Format(" с {0}", startMoscowString),
                string.IsNullOrEmpty(endMoscowString) ? "" : string.Format(" по {0}", endMoscowString));
            // {0} is the platform line break. {1} is the interval, or " в данный момент" when the
            // interval is empty, so the sentence reads correctly in both cases.
            _errorString = string.Format(
                "Уважаемые пользователи!{0}\r\nМы проводим технические работы, чтобы Talneren стал еще быстрее и удобнее для Вас. К сожалению,{1}" +
                " система недоступна. Приносим свои извинения за временные неудобства.{0}\r\n" +
                "Если у Вас возникли вопросы, пожалуйста, свяжитесь со своим персональным менеджером или позвоните в наш офис по телефонам\r\n" +
                "8-800-000-00-00,{0}8 (000) 000 00 01 (Нижний Новгород),{0}8 (000) 000 00 02 (Москва).",
                Environment.NewLine,
                string.IsNullOrEmpty(timeIntervalTo) ? " в данный момент" : timeIntervalTo);
            labelInfoMessage.Text = _errorString;
        }

        /// <summary>
        /// Обработка загрузки формы
        /// </summary>
        private void TechnicalWorkFormLoad(object sender, EventArgs e)
        {
            // The private font is applied in Load, not in the constructor, and keeps the designer
            // size of 15.75 points.
            labelInfoMessage.Font = new Font(_fonts.Families[0], labelInfoMessage.Font.Size);
            labelInfoMessage.Text = _errorString;
        }

        /// <summary>
        /// Adds three hours to the value and formats it with the ru-RU culture as a two-digit day,
        /// a month name and 24-hour time followed by МСК. For example, 09:30 becomes "(12:30 МСК)"
        /// after the day and month. A null input gives null, which the caller treats as no bound.
        /// </summary>
        private string ToExactDateString(DateTime? dateTime)
        {
            if (dateTime == null)
            {
                return null;
            }
            DateTime moscowTime = dateTime.Value.AddHours(3);
            return moscowTime.ToString("dd MMMM (HH:mm МСК)", new CultureInfo("ru-RU"));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
            {
                _fonts.Dispose();
                Marshal.FreeCoTaskMem(_fontPtr);
                _fontPtr = IntPtr.Zero;
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.labelInfoMessage = new Label();
            this.SuspendLayout();
            // 
            // labelInfoMessage
            // 
            this.labelInfoMessage.AutoSize = true;
            this.labelInfoMessage.BackColor = Color.Transparent;
            this.labelInfoMessage.Font = new Font("Tahoma", 15.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.labelInfoMessage.ForeColor = Color.FromArgb(60, 78, 99);
            this.labelInfoMessage.Location = new Point(12, 138);
            this.labelInfoMessage.MaximumSize = new Size(633, 355);
            this.labelInfoMessage.Name = "labelInfoMessage";
            this.labelInfoMessage.Size = new Size(0, 25);
            this.labelInfoMessage.TabIndex = 7;
            // 
            // TechnicalWorkForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackgroundImage = Resources.technical_work_bg;
            this.BackgroundImageLayout = ImageLayout.Stretch;
            this.ClientSize = new Size(650, 493);
            this.Controls.Add(this.labelInfoMessage);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TechnicalWorkForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Технические работы";
            this.Load += new EventHandler(this.TechnicalWorkFormLoad);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
