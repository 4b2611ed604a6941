/*
 * Checks the description, text, default and process data services against the node 1 Drive of the
 * ServicesTests fixture. Each test queues all its requests before taking any result, and Ok or
 * results.Next hand the callbacks out in request order. The assertions must therefore follow the
 * requests one for one: an added or dropped request shifts every later comparison.
 */
using DriveStandIn;
using Xunit;

namespace Aldario.Com.Tests
{
    /// <summary>
    /// The request services beside value read and write, each decoded field compared with the
    /// stand-in's table or with what an earlier write left there.
    /// </summary>
    public partial class ServicesTests
    {
        [Fact]
        public void DescriptionsComeFromTheTable()
        {
            Parameter p = drive.Parameters[1];
            Group g = drive.Groups[1];
            int ch = Open();
            services.LimitsReadRequest(ch, 1, 1, 0);
            services.DefaultValReadRequest(ch, 1, 1, 0);
            services.ParaPropReadRequest(ch, 1, 1, 0);
            services.ScalingReadRequest(ch, 1, 1, 0);
            services.PtIndexReadRequest(ch, 1, 1, 0);
            services.GroupPropReadRequest(ch, 1, 1, 0);

            // Limits come as two 8-digit fields and decode to { 0, 3000 }. The scaling check below
            // likewise needs the 4-digit word FFFB back as -5, not 65531.
            Assert.Equal(new[] { p.Min, p.Max }, Ok().Data);
            Assert.Equal(new[] { p.Default }, Ok().Data);
            Assert.Equal(p.Properties, Ok().Data);
            Assert.Equal(p.Scaling, Ok().Data);
            Assert.Equal(p.PtIndex, Ok().Data);
            // The group reply mixes widths: { 2, 300, 1, 5 } with code DRV travels as 02 DRV 012C
            // 01 05, and the decoder must put the letters in Text and the four numbers in Data.
            Results.Result r = Ok();
            Assert.Equal(g.Properties, r.Data);
            Assert.Equal(g.Code, r.Text);
            services.CloseChannel(ch);
        }

        [Fact]
        public void TextsComeFromTheTableAndATextValueWriteIsCutAndCleaned()
        {
            int ch = Open();
            services.ParaNameReadRequest(ch, 1, 1, 0, 0);
            services.DisplayTextReadRequest(ch, 1, 1, 0, 0, 0);
            services.CvTextReadRequest(ch, 1, 1, 2, 0, 0, 0);
            services.GroupNameReadRequest(ch, 1, 1, 0, 0);
            services.PtDefReadRequest(ch, 1, 1, 2, 0, 0);
            services.TextValueReadRequest(ch, 1, 1, 0, 0);
            services.TextValueWriteRequest(ch, 1, 1, 0, "ab\u00e9\n" + new string('x', 50), 0);
            services.TextValueReadRequest(ch, 1, 1, 0, 0);

            Assert.Equal(drive.Parameters[1].Name, Ok().Text);
            foreach (string key in new[] { "8:1:0", "9:1:2:0" })
            {
                Results.Result r = Ok();
                Assert.Equal(drive.Texts[key].Value, r.Text);
                Assert.Equal(new[] { drive.Texts[key].Number, drive.Texts[key].Flags }, r.Data);
            }
            Assert.Equal(drive.Groups[1].Name, Ok().Text);
            Results.Result pt = Ok();
            Assert.Equal(drive.Texts["12:1:2"].Value, pt.Text);
            Assert.Equal(new[] { drive.Texts["12:1:2"].Number, drive.Texts["12:1:2"].Flags }, pt.Data);
            // Written out rather than taken from drive.Texts, because the text value write queued
            // above may already have replaced that entry when this line runs.
            Assert.Equal("Axis one", Ok().Text);
            Ok();
            // 54 characters were written and 48 come back, with é and the line feed each turned
            // into 0x7F. The Drive stores and returns the characters unchanged, so the cutting and
            // replacing happen on the library side.
            Assert.Equal("ab\u007f\u007f" + new string('x', 44), Ok().Text);
            services.CloseChannel(ch);
        }

        [Fact]
        public void DefaultSetMakesTheValueTheDefault()
        {
            int ch = Open();
            foreach (bool indirect in new[] { false, true })
            {
                // Moving parameter 2 to 77 first means only a working default set makes the final
                // read return its default of 50.
                services.ValueWriteRequest(ch, 1, 2, 77, (byte)0, 0);
                if (indirect)
                {
                    services.DefaultValCheckRequest(ch, 1, 2, true, 0);
                    services.DefaultValSetRequest(ch, 1, 2, true, 0);
                }
                else
                {
                    services.DefaultValCheckRequest(ch, 1, 2, (byte)0, 0);
                    services.DefaultValSetRequest(ch, 1, 2, (byte)0, 0);
                }
                services.ValueReadRequest(ch, 1, 2, (byte)0, 0);

                // Acknowledgements of the value write, the check and the set.
                Ok();
                Ok();
                Ok();
                Assert.Equal(new[] { drive.Parameters[2].Default }, Ok().Data);
            }
            services.CloseChannel(ch);
        }

        [Fact]
        public void ProcessDataWrittenComeBack()
        {
            int ch = Open();
            services.ProcessDataWriteRequest(ch, 1, 16, 0, 11, -12);
            services.ProcessDataWriteRequest(ch, 1, 17, 0, 1, -2, 3, -4);
            services.ProcessDataWriteRequest(ch, 1, 19, 0, 0x12345678, 9);
            services.ProcessDataWriteRequest(ch, 1, 20, 0, 5, 6, 7, 8);
            for (int service = 16; service <= 20; service++)
                services.ProcessDataReadRequest(ch, 1, service, 0);
            services.ProcessData21ReadRequest(ch, 1, 0, 1, 0);
            // The replies to services 48 to 53 carry this status digit, which the loop below
            // expects as result code 6.
            drive.Status = 6;
            services.ProcessDataWriteRequest(ch, 1, 48, 0, 21, -22);
            services.ProcessDataWriteRequest(ch, 1, 49, 0, 1, 2, -3, 4);
            // Service 50 sends 8, 4, 4, 4 and 8 digits, and the reply drops the fourth value, so {
            // 100000, 2, 3, 4, -5 } comes back as { 100000, 2, 3, -5 }.
            services.ProcessDataWriteRequest(ch, 1, 50, 0, 100000, 2, 3, 4, -5);
            services.ProcessDataWriteRequest(ch, 1, 51, 0, 31, 32);
            services.ProcessDataWriteRequest(ch, 1, 52, 0, 9, 8, 7, 6);
            services.ProcessDataWriteRequest(ch, 1, 53, 0, -1, 0, 1, 2, 3);

            for (int i = 0; i < 4; i++)
                Ok();
            Assert.Equal(new[] { 11, -12 }, Ok().Data);
            Assert.Equal(new[] { 1, -2, 3, -4 }, Ok().Data);
            Assert.Equal(drive.ProcessData[18], Ok().Data);
            Assert.Equal(new[] { 0x12345678, 9 }, Ok().Data);
            Assert.Equal(new[] { 5, 6, 7, 8 }, Ok().Data);
            Assert.Equal(drive.ProcessData[21], Ok().Data);
            foreach (int[] back in new[] { new[] { 21, -22 }, new[] { 1, 2, -3, 4 }, new[] { 100000, 2, 3, -5 },
                new[] { 31, 32 }, new[] { 9, 8, 7, 6 }, new[] { -1, 0, 1, 3 } })
            {
                Results.Result r = results.Next();
                Assert.Equal(6, r.Entry.result);
                Assert.Equal(back, r.Data);
            }
            services.CloseChannel(ch);
        }
    }
}
