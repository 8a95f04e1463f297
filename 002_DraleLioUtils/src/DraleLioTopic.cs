using System;
using System.Linq;
using DraleLio.Utils.TypeExtensions;

namespace DraleLio.Utils
{
    /// <summary>
    /// Convenience class to hold a topic and topic parts
    /// A topic consists of
    /// 1. Entity    -- description of the data center, typically
    /// 2. Report Group -- description of the type of reports in this and related reports 
    /// 3. Report Name    -- description of the individual report within the context of the report group.
    /// 
    /// A topic is of the form EntityName/ReportGroup/ReportName.  Words are case-insensitive
    /// all need to pass the TopicPartIsOk check below!
    /// 
    /// To make life more convenient, static default entity and env (environment) can be set, and then a message or subscription only needs to specify report group and report name,
    /// or entity, report group, and report name.   
    /// </summary>
    public class DraleLioTopic
    {
        const     char TopicDelimiter     = '/';
        const int MaxTopicPartLength      = 100;
        
        /// <summary>
        /// If a report is being built or a subscription assigned with only two parts (reportGroup and reportName),
        /// this optional default can be set, which stands in for the entity name.  If not set, providing only two parts
        /// results in an exception.
        /// </summary>
        private static string DefaultEntity;

        public const string MainEnvironment = "MAIN";
        /// <summary>
        /// The delimiter and control characters are rejected in every topic part.
        /// </summary>
        static      char[] InvalidChars     = new[] { '/','\a','\b','\t','\n','\v','\f','\r' };

        /// <summary>
        /// if an explicit environment is specified here, this will override the default env below.  Otherwise the topic will override this,
        /// provided in form {env}:{entity}/{report-group}/{report-name}, for example ALPHA:DATACENTER_1/LEGAL_TRANSFER/COMM_ID.
        /// </summary>
        private string _env;

        /// <summary>
        /// If neither the topic nor this object specifies an environment, then the static default is used if it's set.  Otherwise, uses the MAIN environment.
        /// </summary>
        private static string DefaultEnvironment = MainEnvironment;



        public DraleLioTopic(string topic)
        {
            SetTopicParts(topic);
        }
        public DraleLioTopic(string entityAndReportGroup, string reportName)
        {
            SetTopicParts(entityAndReportGroup, reportName);
        }
        public DraleLioTopic(string entity, string reportGroup, string reportName)
        {
            SetTopicParts(entity, reportGroup, reportName);
        }

        public string Entity     { get; private set; }
        public string ReportGroup   { get; private set; }
        public string ReportName { get; private set; }
        public string Env
        {
            get
            {
                // Lookup order: this instance's environment, then the static default, then MAIN.
                if(!string.IsNullOrWhiteSpace(_env)) return _env;
                if(!string.IsNullOrWhiteSpace(DefaultEnvironment)) return DefaultEnvironment;
                return MainEnvironment;

            }
            set
            {
                _env = value?.Trim().ToUpper();
            }
        }




        /// <summary>
        /// Access the only the topic, not the environment.  To access both, use GetMainTopicWithEnv
        /// </summary>
        public string Topic
        {
            get { return GetTopic(Entity, ReportGroup, ReportName); }
        }


        /// <summary>
        /// This will include the environment, if it is set.  If it is not set, or is the default environment,
        /// then only the topic is returned.  (No environment is the same as the default env.)
        /// </summary>
        public string TopicWithEnv
        {
            // The environment prefix is left out when it matches the current default, so it is
            // shown only for environments other than the default.
            get { return (string.IsNullOrWhiteSpace(_env) || _env == DefaultEnvironment ? "" : _env + ": ") + GetTopic(Entity, ReportGroup, ReportName); }
        }

        private string GetTopic(string entity, string reportGroup, string reportName)
        {
            // Parts are upper-cased, because topics compare case-insensitively.
            return string.Format("{1}{0}{2}{0}{3}", TopicDelimiter, entity, reportGroup, reportName).ToUpper();
        }

        /// <summary>
        /// Set a globla default entity.  If a reportgroup and report name are specified (but no entity name),
        /// it will use the provided default entity name.
        /// </summary>
        /// <param name="defaultEntity"></param>
        public static void SetDefaultEntity(string defaultEntity)
        {
            if(string.IsNullOrWhiteSpace(defaultEntity))
            {
                DefaultEntity = null;
                return;
            }

            if(TopicPartIsOk(defaultEntity))
            {
                DefaultEntity = defaultEntity.Trim().ToUpper();
                return;
            }
            throw new Exception("Invalid entity name");
        }
        /// <summary>
        /// Global static to identify the current environment.  If no environment is provided in a message topic,
        /// then this value is used.  If NO default is set and no environment is provided, the environmet
        /// will be the Main Environment (see static member above) though it is not recommended to rely on this.
        /// </summary>
        /// <param name="defaultEnvironment"></param>
        public static void SetDefaultEnvironment(string defaultEnvironment)
        {
            if(string.IsNullOrWhiteSpace(defaultEnvironment))
            {
                DefaultEnvironment = MainEnvironment;
                return;
            }

            DefaultEnvironment = defaultEnvironment.Trim().ToUpper();
        }


        private void SetTopicParts(string topic)
        {
            const string errorMsg = "Invalid topic";
            if(string.IsNullOrWhiteSpace(topic))
            {
                throw new ArgumentException(errorMsg);
            }

            

            // An "ENV:" prefix can appear only on the first part; for example "alpha:dc1/grp/rpt"
            // gives env ALPHA and entity DC1.
            var parts = topic.Split('/').Select(p => p.Trim().ToUpper()).ToArray();
            if(parts[0].Contains(":"))
            {
                var env = parts[0].Split(':').Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();
                // A prefix that does not split into exactly two non-blank pieces is left in place,
                // and the part then fails validation as it stands.
                if(env.Length == 2)
                {
                    _env = env[0].TrimEnd();
                    parts[0] = env[1].TrimStart();
                }
            }

            // Two parts are accepted only when a default entity is set; otherwise the length check
            // below rejects them.
            if(parts.Length == 2 && DefaultEntity != null)
            {
                parts = new []{ DefaultEntity, parts[0], parts[1] };
            }



            if(parts.Length != 3)
            {
                throw new ArgumentException(errorMsg);
            }


            var entity = parts[0];
            var groupName = parts[1];
            var reportName = parts[2];


            ValidateTopicParts(entity, groupName, reportName);

            Entity = entity;
            ReportGroup = groupName;
            ReportName = reportName;
        }

        /// <summary>
        /// Return the 3-part topic as a path.  For example, given topic contents
        /// Entity = Whatever, ReportGroup = And, and ReportName = Blah, results in path
        /// Whatever/And/Blah, ready to write to file system as a path (without any
        /// file system prefix or suffix).
        /// </summary>
        /// <returns></returns>
        public string ToPath()
        {
            if(Entity.IsNullOrWhitespace() || ReportGroup.IsNullOrWhitespace() || ReportName.IsNullOrWhitespace()) return null;

            return $"{Entity.ReplaceInvalidPathChars()}{TopicDelimiter}{ReportGroup.ReplaceInvalidPathChars()}{TopicDelimiter}{ReportName.ReplaceInvalidPathChars()}";
        }

        private void SetTopicParts(string entityAndReportGroup, string reportName)
        {
            // A null reportName means the first argument already holds a whole topic, with one or
            // more parts.
            var topic = reportName == null ? entityAndReportGroup : $"{entityAndReportGroup}{TopicDelimiter}{reportName}";
            SetTopicParts(topic);
        }

        private void SetTopicParts(string entity, string groupName, string reportName)
        {
            SetTopicParts(GetTopic(entity, groupName, reportName));
        }

        
        private void ValidateTopicParts(string entity, string reportGroup, string reportName)
        {
            ValidateTopicPart(entity,     "Invalid entity");
            ValidateTopicPart(reportGroup,   "Invalid group name");
            ValidateTopicPart(reportName, "Invalid report name");
        }

        private void ValidateTopicPart(string topicPart, string errorMsg)
        {
            if(!TopicPartIsOk(topicPart, out var _))
            {
                throw new ArgumentException(errorMsg);
            }
        }

        public static bool TopicPartIsOk(string topicPart)
        {
            return TopicPartIsOk(topicPart, out var _);
        }
        private static bool TopicPartIsOk(string topicPart, out string env, bool checkEnv = false)
        {
            bool IsValid(string pe)
            {
                // A part made only of dots, such as "..", is rejected, as is any part longer than
                // 100 characters.
                return !string.IsNullOrWhiteSpace(pe) && pe.Length <= MaxTopicPartLength && pe.IndexOfAny(InvalidChars) < 0 && !string.IsNullOrWhiteSpace(pe.Replace(".", ""));
            }

            env = null;

            if(string.IsNullOrWhiteSpace(topicPart))
            {
                return false;
            }
            // The environment is split off only when asked; otherwise ':' is allowed inside a
            // part.
            if(checkEnv && topicPart.Contains(':'))
            {
                var spl = topicPart.Split(':');
                if(spl.Length != 2) return false;
                var env_ = spl[0].TrimEnd();
                if(!IsValid(env_))
                {
                    return false;
                }
                env = env_.ToUpper();
                topicPart = spl[1].TrimStart();
            }



            return IsValid(topicPart);
        }

        public static bool LooksLikeTopic(string possibleTopic)
        {
            if(string.IsNullOrWhiteSpace(possibleTopic)) return false;
            var parts = possibleTopic.Split('/');

            if(parts.Length != 3)
            {
                if(parts.Length == 2 && DefaultEntity.IsNotWhite())
                {
                    possibleTopic = $"{DefaultEntity}/{possibleTopic}";
                    parts = possibleTopic.Split('/');
                }
                else
                {
                    return false;
                }
            }

            return parts.All(p => TopicPartIsOk(p, out _));
        }
        public static bool LooksLikeConformingSnapshotTopic(string possibleTopic, out DateTime dateStamp)
        {
            dateStamp = DateTime.MinValue;
            if(string.IsNullOrWhiteSpace(possibleTopic)) return false;

            var len = possibleTopic.Length;
            // The shortest accepted input is 14 characters; the character nine from the end must
            // be '.', and the last character must be a digit.
            if(len < 14) return false;
            if(possibleTopic[len-9] != '.') return false;
            var lastChar = possibleTopic[len-1];
            if(lastChar > '9' || lastChar < '0') return false;
            

            possibleTopic = possibleTopic.ToUpper();
            var stripped = possibleTopic.StripDatestamp(out var dt, true);
            // Fails when no datestamp was removed or none could be parsed.
            if(stripped == possibleTopic || dt == DateTime.MinValue) return false;

            // The topic check runs on the whole string, datestamp included, not on the stripped
            // form.
            if(!LooksLikeTopic(possibleTopic)) return false;

            dateStamp = dt;
            return true;
        }
        public static bool LooksLikeWildcardTopic(string possibleWildcardTopic)
        {
            if(string.IsNullOrWhiteSpace(possibleWildcardTopic)) return false;
            var parts = possibleWildcardTopic.Split('/');

            if(parts.Length != 3)
            {
                if(parts.Length == 2 && DefaultEntity.IsNotWhite())
                {
                    possibleWildcardTopic = $"{DefaultEntity}/{possibleWildcardTopic}";
                    parts = possibleWildcardTopic.Split('/');
                }
                else
                {
                    return false;
                }
            }

            //not sure about case-sensitivity yet
            return TopicPartIsOk(parts[0], out _) && TopicPartIsOk(parts[1], out _) && TopicPartIsOk(parts[2], out _) && parts[2].HasWildcards();
        }
        public static bool LooksLikeTopic(string possibleTopic, out string topic, out string env)
        {
            env   = null; 
            topic = null;
            if(string.IsNullOrWhiteSpace(possibleTopic)) return false;
            var parts = possibleTopic.Split('/');

            if(parts.Length != 3)
            {
                if(parts.Length == 2 && DefaultEntity.IsNotWhite())
                {
                    possibleTopic = $"{DefaultEntity}/{possibleTopic}";
                    parts = possibleTopic.Split('/');
                }
                else
                {
                    return false;
                }
            }

            if(TopicPartIsOk(parts[0], out var env_, true) && TopicPartIsOk(parts[1], out var _) && TopicPartIsOk(parts[2], out var _))
            {
                // The environment prefix is removed from the entity before the normalized topic is
                // built.
                var ent = parts[0].Contains(':') ? parts[0].Split(':')[1].Trim().ToUpper() : parts[0].Trim().ToUpper();
                topic = $"{ent}/{parts[1].Trim().ToUpper()}/{parts[2].Trim().ToUpper()}";
                env   = env_;
                return true;
            }
            return false;
        }
        public static bool LooksLikeWildcardTopic(string possibleWildcardTopic, out string topic, out string env)
        {
            env   = null;
            topic = null;
            if(string.IsNullOrWhiteSpace(possibleWildcardTopic)) return false;
            var parts = possibleWildcardTopic.Split('/');

            if(parts.Length != 3)
            {
                if(parts.Length == 2 && DefaultEntity.IsNotWhite())
                {
                    possibleWildcardTopic = $"{DefaultEntity}/{possibleWildcardTopic}";
                    parts = possibleWildcardTopic.Split('/');
                }
                else
                {
                    return false;
                }
            }

            var name = parts[2];
            // Only the report name is checked for wildcards; the entity and group must be literal.
            if(!name.HasWildcards()) return false;

            //not sure about case-sensitivity yet
            if(TopicPartIsOk(parts[0], out var env_, true) && TopicPartIsOk(parts[1], out var _) && TopicPartIsOk(name, out var _))
            {
                var ent = parts[0].Contains(':') ? parts[0].Split(':')[1].Trim().ToUpper() : parts[0].Trim().ToUpper();
                topic = $"{ent}/{parts[1].Trim().ToUpper()}/{name.Trim().ToUpper()}";
                env = env_;
                return true;
            }
            return false;
        }
    }
}
