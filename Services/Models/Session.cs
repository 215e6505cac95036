/*
 * Stores one session record for a region with its receipt time. The snake_case members carry the
 * session's own fields: user and account ids, fleet and stack, instance type, start, end and
 * duration, client and private addresses, authentication, home folder and drive options, and the
 * user's clipboard, file and printing settings.
 */
using System;

namespace Models;

public class Session
{
    public int Id { get; set; }
    public string Application { get; set; }
    public DateTime DateReceived { get; set; }
    public string Region { get; set; }
    public bool application_settings_enabled { get; set; }
    public string authentication_type { get; set; }
    public string authentication_type_user_id { get; set; }
    public string aws_account_id { get; set; }
    public string client_ip_addresses { get; set; }
    public bool connected_at_least_once { get; set; }
    public bool domain_joined { get; set; }
    public string eni_private_ip_address { get; set; }
    public string fleet_name { get; set; }
    public bool google_drive_enabled { get; set; }
    public string home_folders_storage_location { get; set; }
    public string instance_type { get; set; }
    public int max_session_duration { get; set; }
    public bool one_drive_enabled { get; set; }
    /// <summary>
    /// Duration in whole seconds, held as an int next to the separate max_session_duration.
    /// </summary>
    public int session_duration_in_seconds { get; set; }
    public DateTime session_end_time { get; set; }
    public DateTime session_start_time { get; set; }
    public string session_type { get; set; }
    public string stack_name { get; set; }
    public string stream_view { get; set; }
    public string user_arn { get; set; }
    public string user_id { get; set; }
    public string user_session_id { get; set; }
    /// <summary>
    /// These user settings are held as text, not bool, so each value is kept as received.
    /// </summary>
    public string user_settings_clipboard_copy_from_local_device { get; set; }
    public string user_settings_clipboard_copy_to_local_device { get; set; }
    public string user_settings_file_download { get; set; }
    public string user_settings_file_upload { get; set; }
    public string user_settings_printing_to_local_device { get; set; }
}
