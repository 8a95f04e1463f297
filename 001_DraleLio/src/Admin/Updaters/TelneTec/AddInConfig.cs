/*
 * Holds connection, throttling, directory and topic settings as plain settable properties with
 * defaults, and performs no logic of its own.
 */
namespace DraleLio.Admin.Updaters.TelneTec
{
    public class AddInConfig
    {
        public string entity { get; set; }
        public string environment { get; set; } = "MAIN";
        public string hubserver_host { get; set; } = "server1.example";
        /// <summary>
        /// The backup host and the backup ports below default to the same values as their primary
        /// counterparts, so unset backups point at the primary.
        /// </summary>
        public string hubserver_backup_host { get; set; } = "server1.example";
        public int hubserver_port { get; set; } = 40001;
        public int hubserver_backup_port { get; set; } = 40001;
        public int hubserver_secure_port { get; set; } = 40003;
        public int hubserver_backup_secure_port { get; set; } = 40003;
        public string authserver_host { get; set; } = "server1.example";
        public string authserver_backup_host { get; set; } = "server1.example";
        public bool use_standard_ports { get; set; }
        public bool no_windows_auth { get; set; } = true;
        public bool use_tls { get; set; } = true;
        public bool allow_unencrypted_auth { get; set; }
        public int authserver_port { get; set; } = 40151;
        public int authserver_backup_port { get; set; } = 40151;
        /// <summary>
        /// Nests further instances of this same type, and starts as an empty array rather than
        /// null, so callers can enumerate it without a null check.
        /// </summary>
        public AddInConfig[] environment_configs { get; set; } = new AddInConfig[] { };
        public int machine_rtd_throttle_millis { get; set; } = 100;
        /// <summary>
        /// Without initializers, these two stay at zero unless assigned.
        /// </summary>
        public double delta_reports_base_update_seconds { get; set; }
        public double delta_reports_base_throttle_seconds { get; set; }
        public int deltas_num_cells_thresh { get; set; } = 1000;
        public double pub_full_report_pct_thresh { get; set; } = .75;
        public bool do_not_trim_large_reports { get; set; }
        public bool do_not_trim_when_diffing { get; set; }
        public string backups_directory { get; set; } = "C:/DraleLio/Backups";
        public string data_directory { get; set; } = "C:/DraleLio/Data";
        /// <summary>
        /// Has no initializer, so it stays null unless assigned, unlike environment_configs. The
        /// same holds for auto_subscribe_topics and python_environments.
        /// </summary>
        public string[] topics_to_trace { get; set; }
        public string auto_subscribe_topics { get; set; }
        public bool log_subscribes { get; set; }
        public string[] python_environments { get; set; }
    }
}
