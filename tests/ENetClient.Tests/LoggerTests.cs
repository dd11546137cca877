/*
 * Tests the logger hierarchy and the file message consumer. Loggers are fetched from LoggerFactory
 * by dotted name, consumers are attached at some levels, and messages are logged at deeper levels
 * to see which consumers receive them and in what form. The two hierarchy tests use different
 * top-level names, so a consumer added in one is never an ancestor of the other's loggers. The
 * file tests use a ConfigurationFolder whose log.path entry points at a logs folder, and they
 * check the file names and contents the consumer leaves there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ENetClient.Logging;
using ENetClient.Logging.Consumer;
using Xunit;

namespace ENetClient.Tests
{
    public class LoggerTests
    {
        /// <summary>
        /// Collects every message as one list entry, so a test can assert on the exact formatted
        /// lines. Reset empties the list.
        /// </summary>
        internal class Lines : List<string>, IMessageConsumer
        {
            public void Log(string message)
            {
                Add(message);
            }

            public void Reset()
            {
                Clear();
            }
        }

        [Fact]
        public void AMessageIsFormattedOnceAtTheFirstLoggerWithConsumersAndGoesUpToItsAncestors()
        {
            // Neither hierarchy.a.b nor hierarchy.a.b.c has a consumer. The warning still reaches
            // the consumers at hierarchy.a and hierarchy.
            Lines top = new Lines(), middle = new Lines();
            LoggerFactory.GetLogger("hierarchy").AddMessageConsumer(top);
            LoggerFactory.GetLogger("hierarchy.a").AddMessageConsumer(middle);

            LoggerFactory.GetLogger("hierarchy.a.b.c").LogWarning("up");

            // The expected line is a date yyyy.MM.dd, a time with milliseconds, the level padded
            // inside brackets, and the full logger name under the base root.
            Assert.Matches(@"^\d{4}\.\d\d\.\d\d \d\d:\d\d:\d\d\.\d{3} \[ warning \]\[base\.hierarchy\.a\.b\.c\] up$", Assert.Single(middle));
            // List equality compares element by element, so top received that one identical line
            // too and nothing else.
            Assert.Equal(middle, top);
        }

        [Fact]
        public void ALevelOffOnAParentStopsItsChildrensMessagesThere()
        {
            Lines top = new Lines(), child = new Lines();
            LoggerFactory.GetLogger("levels").AddMessageConsumer(top);
            // Debug is switched off only at levels.a, between the consumer at levels.a.b and the
            // consumer at levels.
            LoggerFactory.GetLogger("levels.a").SetCanLogDebug(false);
            LoggerFactory.GetLogger("levels.a.b").AddMessageConsumer(child);

            // The consumer below levels.a still gets this debug line, but the line is not passed
            // up to the top consumer.
            LoggerFactory.GetLogger("levels.a.b").LogDebug("formatted below");
            // No logger under levels.a.c has a consumer, and levels.a does not pass debug lines
            // upward, so this message reaches no one.
            LoggerFactory.GetLogger("levels.a.c").LogDebug("not formatted below");
            LoggerFactory.GetLogger("levels.a.b").LogInfo("info");

            // The child holds the debug line and the info line. Only the info line went past
            // levels.a to top.
            Assert.Equal(2, child.Count);
            Assert.EndsWith("] info", Assert.Single(top));
        }

        [Fact]
        public void TheFileConsumerSplitsBySizeAndPrunesTheOldestFilesByTotalSize()
        {
            using (ConfigurationFolder folder = new ConfigurationFolder("<entry key=\"log.path\" value=\"logs\" />"))
            {
                string logs = Directory.CreateDirectory(Path.Combine(folder.Path, "logs")).FullName;
                // Two files that were there before the consumer started: one of 500 bytes and one
                // empty. The assertions below expect both to be gone afterwards.
                File.WriteAllText(Path.Combine(logs, "earlier_client.log"), new string('x', 500));
                File.WriteAllText(Path.Combine(logs, "empty_client.log"), "");
                // Lines of 100 characters: a file is full after 3 of them (more than 250), and
                // files of 1000 bytes in total are kept.
                FileMessageConsumer consumer = new FileMessageConsumer(1000, "test", 250);
                // Ten messages of 100 characters each, starting with their index. At three lines
                // per file they fill four files with 3, 3, 3 and 1 lines.
                string[] messages = Enumerable.Range(0, 10).Select(i => i.ToString().PadRight(100, '.')).ToArray();
                foreach (string message in messages)
                {
                    consumer.Log(message);
                }

                // Sorted by name. The names follow the test_<time>_<number>_client.log pattern, so
                // this yields the order of writing.
                string[] files = Directory.GetFiles(logs).OrderBy(f => f).ToArray();
                Assert.Equal(3, files.Length);
                Assert.All(files, f => Assert.StartsWith("test_", Path.GetFileName(f)));
                // Only the last three files remain, holding messages 3 to 9. The first test file
                // and both earlier files were removed.
                Assert.Equal(messages.Skip(3), files.SelectMany(File.ReadAllLines));
            }
        }

        [Fact]
        public void TheFileConsumerGoesOnInANewFileWhenTheNextOneCannotBeCreated()
        {
            using (ConfigurationFolder folder = new ConfigurationFolder("<entry key=\"log.path\" value=\"logs\" />"))
            {
                string logs = Directory.CreateDirectory(Path.Combine(folder.Path, "logs")).FullName;
                // Another writer holds the names the second file can get over the next seconds.
                DateTime now = DateTime.Now;
                // Ten files are opened with FileShare.None. Their names are test_ plus each of the
                // next ten seconds plus _1_client.log.
                FileStream[] held = Enumerable.Range(0, 10).Select(s => File.Open(Path.Combine(logs, "test_" + now.AddSeconds(s).ToString("yyyy-MM-dd-HH-mm-ss") + "_1_client.log"), FileMode.Create, FileAccess.Write, FileShare.None)).ToArray();
                FileMessageConsumer consumer = new FileMessageConsumer("test", 150L);
                try
                {
                    foreach (FileStream file in held)
                    {
                        // Each held file gets one byte and is flushed, so none of them is empty on
                        // disk.
                        file.WriteByte(0);
                        file.Flush();
                    }
                    // With a limit of 150 bytes, the first two lines of about 101 bytes each fill
                    // the first file.
                    consumer.Log("first".PadRight(100));
                    consumer.Log("second".PadRight(100));
                    consumer.Log("third");
                }
                finally
                {
                    // The handles are released even if Log throws, before the folder is disposed.
                    foreach (FileStream file in held) file.Dispose();
                }
                // The third line goes into the file numbered 2, since every name with number 1 is
                // held. Single requires exactly one such file.
                Assert.Equal(new[] { "third" }, File.ReadAllLines(Directory.GetFiles(logs, "test_*_2_client.log").Single()));
            }
        }
    }
}
