using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using brisaRex.Common;
using brisaRex.Utilities;
using Xunit;

namespace brisaRex.Tests
{
    public class AvailabilityTests
    {
        /// <summary>Asks a block whose endpoint on this machine answers body once.</summary>
        static AvailableDummyBlock Ask(string body)
        {
            string url = string.Format("http://127.0.0.1:{0}/available/GetAvailableStatus/", Stands.FreePort());
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                Task.Run(() =>
                {
                    var context = listener.GetContext();
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    context.Response.OutputStream.Write(data, 0, data.Length);
                    context.Response.Close();
                });
                var block = new AvailableDummyBlock(url);
                block.GetBlockInfo();
                return block;
            }
        }

        [Fact]
        public void Block_ReadsAvailabilityAndText_AndStaysAvailableOnBadAnswers()
        {
            var closed = Ask("\"<root><isAvailable>0</isAvailable><availableText>Ведутся работы</availableText></root>\"");
            Assert.Equal(0, closed.IsAvailable);
            Assert.Equal("Ведутся работы", closed.AvailableText);

            Assert.Equal(1, Ask("\"<root><isAvailable>1</isAvailable></root>\"").IsAvailable);
            Assert.Equal(1, Ask("\"<root><isAvailable>no</isAvailable></root>\"").IsAvailable);
            Assert.Equal(1, Ask("\"<root><isAvailable>0</root>\"").IsAvailable);

            var silent = new AvailableDummyBlock("http://127.0.0.1:" + Stands.FreePort() + "/");
            silent.GetBlockInfo();
            Assert.Equal(1, silent.IsAvailable);
        }

        [Fact]
        public void Notice_ShowsText_AndGoesOnOnlyInTestingMode()
        {
            CLIParser.ParseCLI(new string[0]);
            using (var form = new AvailableForm("Ведутся работы"))
            {
                Assert.Equal(0, form.testing);
                form.Show();
                Application.DoEvents();
                var label = (Label)Stands.Get(form, "label3");
                Assert.Equal("Ведутся работы", label.Text);
                Assert.Equal("PT Sans", label.Font.FontFamily.Name);
            }

            CLIParser.ParseCLI(new[] { "/testing" });
            using (var form = new AvailableForm("Ведутся работы"))
                Assert.Equal(1, form.testing);
            CLIParser.ParseCLI(new string[0]);
        }

        [Fact]
        public void TechnicalWorkNotice_OpensWithItsMessage_AndClosing_ReturnsFromShowDialog()
        {
            string text = null;
            using (var form = new TechnicalWorkForm())
                Stands.Drive<TechnicalWorkForm>(() => form.ShowDialog(), shown =>
                {
                    text = ((Label)Stands.Get(shown, "labelInfoMessage")).Text;
                    shown.Close();
                    return true;
                });
            Assert.StartsWith("Уважаемые пользователи!", text);
            Assert.Contains("Мы проводим технические работы", text);
        }
    }
}
