/*
 * Runs the example host's entry point with console input and output redirected. It feeds three
 * JSON request lines, then checks the registration lines the host prints and its one JSON answer
 * per request, in request order.
 */
using System;
using System.IO;
using Xunit;

namespace TorveNor.Tests
{
    public class ExampleHostTests
    {
        [Fact]
        public void HostStartsTheModuleRegistersItsStepsAndAnswersEachLine()
        {
            // The original console streams are kept so the finally block can restore them.
            // Otherwise later tests in the process would read from the used-up reader and write
            // into this buffer.
            TextReader input = Console.In;
            TextWriter output = Console.Out;
            var written = new StringWriter();
            try
            {
                // The AddMonths request starts from January 31, and the expected answer clamps it
                // to February 29 because 2024 is a leap year. "Test" has no registration, so it
                // should get the error line. UpperCase turns "ok" into "OK".
                Console.SetIn(new StringReader("{\"call\":\"AddMonths\",\"inputs\":{\"sourceDate\":\"2024-01-31T00:00:00\",\"months\":1}}\n"
                    + "{\"call\":\"Test\"}\n"
                    + "{\"call\":\"UpperCase\",\"inputs\":{\"value\":\"ok\"}}\n"));
                Console.SetOut(written);
                ExampleHost.Program.Main();
            }
            finally
            {
                Console.SetIn(input);
                Console.SetOut(output);
            }

            string printed = written.ToString();
            Assert.Contains("registered: Regular Expression\tData/Text", printed);
            Assert.Contains("registered: XPath Query\tData/XML", printed);
            Assert.Contains("registered: SubtractTimespan\tData/Dates", printed);
            Assert.Contains("registered: Base64Encode\tData/Text", printed);
            Assert.Contains("registered: CloneDesignerProject\tIntegration/Designer Projects", printed);
            Assert.Contains("registered: ProjectConversionService/UploadConvertedProject", printed);
            // This check keeps the second request's error answer tied to "Test" really being
            // absent from the registrations.
            Assert.DoesNotContain("registered: Test", printed);
            // The answers follow the registration lines, so only the end of the output is
            // compared. Normalizing "\r\n" to "\n" lets the expected text hold whichever newline
            // the host writes.
            Assert.EndsWith("{\"result\":\"2024-02-29T00:00:00\"}\n{\"error\":\"No step or service operation is registered as Test\"}\n{\"result\":\"OK\"}\n", printed.Replace("\r\n", "\n"));
        }
    }
}
