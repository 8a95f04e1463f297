/*
 * Tests DraleLioTopic parsing of "env:entity/group/report" text. It covers splitting off an
 * optional environment, trimming and upper-casing each part, rejecting bad parts with an
 * ArgumentException, and filling in process-wide defaults for entity and environment. The static
 * LooksLike helpers apply the same rules without throwing and return the normalised parts through
 * out arguments.
 */
using System;
using DraleLio.Utils;
using Xunit;

namespace DraleLio.Tests
{
    public class DraleLioTopicTests
    {
        [Theory]
        [InlineData("dc1/legal_transfer/comm_id", "DC1/LEGAL_TRANSFER/COMM_ID", "MAIN", "DC1/LEGAL_TRANSFER/COMM_ID")]
        [InlineData(" alpha : dc1 / grp / rpt ", "DC1/GRP/RPT", "ALPHA", "ALPHA: DC1/GRP/RPT")]
        [InlineData("main:dc1/grp/rpt", "DC1/GRP/RPT", "MAIN", "DC1/GRP/RPT")]
        public void Parse_SplitsEnvAndUpperCasesTheParts(string input, string topic, string env, string topicWithEnv)
        {
            // With no environment given, Env is MAIN, and TopicWithEnv leaves out a MAIN prefix.
            // Any other environment is written as "ALPHA: ". Spaces around the colon and slashes
            // are trimmed.
            var t = new DraleLioTopic(input);
            Assert.Equal((topic, env, topicWithEnv), (t.Topic, t.Env, t.TopicWithEnv));
        }

        [Theory]
        [InlineData("", "Invalid topic")]
        [InlineData("grp/rpt", "Invalid topic")]       // two parts need a default entity
        [InlineData("a/b/c/d", "Invalid topic")]
        [InlineData("../b/c", "Invalid entity")]       // dots only
        [InlineData("a//c", "Invalid group name")]
        [InlineData("a/b/c\td", "Invalid report name")] // control characters
        public void Parse_RejectsBadTopics(string input, string message)
        {
            // The exception message names the first part that failed.
            Assert.Equal(message, Assert.Throws<ArgumentException>(() => new DraleLioTopic(input)).Message);
        }

        [Fact]
        public void Parse_FillsInTheDefaultEntityAndEnvironment()
        {
            // The defaults are static, so the finally block resets them to null and later tests
            // see no default entity and MAIN.
            try
            {
                DraleLioTopic.SetDefaultEntity("dflt");
                DraleLioTopic.SetDefaultEnvironment("alpha");
                // The two-argument form gets the default entity as its first part, so "grp", "rpt"
                // become DFLT/GRP/RPT.
                Assert.Equal("DFLT/GRP/RPT", new DraleLioTopic("grp", "rpt").Topic);
                Assert.True(DraleLioTopic.LooksLikeTopic("grp/rpt"));

                var plain = new DraleLioTopic("dc1/grp/rpt");
                // A topic in the default environment ALPHA is also written without a prefix.
                Assert.Equal(("ALPHA", "DC1/GRP/RPT"), (plain.Env, plain.TopicWithEnv));
                Assert.Equal("BETA: DC1/GRP/RPT", new DraleLioTopic("beta:dc1/grp/rpt").TopicWithEnv);
                // An entity containing a slash is refused.
                Assert.Throws<Exception>(() => DraleLioTopic.SetDefaultEntity("a/b"));
            }
            finally
            {
                DraleLioTopic.SetDefaultEntity(null);
                DraleLioTopic.SetDefaultEnvironment(null);
            }
        }

        [Theory]
        [InlineData(false, "env:a/b/c", true, "A/B/C", "ENV")]
        [InlineData(false, "a/b", false, null, null)]
        [InlineData(false, "x:y:z/b/c", false, null, null)]
        [InlineData(true, "e:a/b/c?", true, "A/B/C?", "E")]
        [InlineData(true, "a/b/c", false, null, null)]   // a wildcard topic needs a wildcard in the name
        public void LooksLikeTopic_NormalisesAndSplitsOffTheEnv(bool wildcard, string input, bool ok, string topic, string env)
        {
            string t, e;
            var result = wildcard ? DraleLioTopic.LooksLikeWildcardTopic(input, out t, out e) : DraleLioTopic.LooksLikeTopic(input, out t, out e);
            // On failure both out values are null. "x:y:z" has more than one colon and is
            // rejected.
            Assert.Equal((ok, topic, env), (result, t, e));
        }

        [Fact]
        public void LooksLikeConformingSnapshotTopic_ReadsTheDatestamp()
        {
            // A report name ending in ".yyyyMMdd" yields that date. 99999999 is not a valid date,
            // so the check fails.
            Assert.True(DraleLioTopic.LooksLikeConformingSnapshotTopic("a/b/rpt.20240131", out var date));
            Assert.Equal(new DateTime(2024, 1, 31), date);
            Assert.False(DraleLioTopic.LooksLikeConformingSnapshotTopic("a/b/rpt.99999999", out _));
            // After upper-casing, ToPath turns each of "<", ">", ":" and "|" into "_", so
            // "dc1/a<b>/r:t|" becomes "DC1/A_B_/R_T_".
            Assert.Equal("DC1/A_B_/R_T_", new DraleLioTopic("dc1/a<b>/r:t|").ToPath());
        }
    }
}
