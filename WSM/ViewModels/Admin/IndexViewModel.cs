/*
 * Carries what the admin dashboard page shows and posts: search inputs, the choices for creating a
 * desktop (profile, directory, bundle, running mode, encryption), fleet counts with their
 * percentage companions, tiles, and details for one selected user and desktop. It shares the name
 * IndexViewModel with the home page model and differs only by namespace, so code that sees both
 * must qualify one. A controller fills in the counts and ratios; the class computes nothing.
 */
using System;
using System.Collections.Generic;
using Amazon.WorkSpaces.Model;
using Models;
using Models.Amazon;
using Models.Dto;
using System.ComponentModel.DataAnnotations;
using X.PagedList;

namespace WSM.ViewModels.Admin
{
    public class IndexViewModel
    {
        public string SearchString { get; set; }
        /// <summary>
        /// Nullable, so the dropdown can post no selection as null.
        /// </summary>
        [Display(Name = "Select Profile for WorkSpace")]
        public int? SelectedProfile { get; set; }
        public int? RateExceptions { get; set; }
        public string DisplayName { get; set; }
        public string SearchWsString { get; set; }
        public string SamAccount { get; set; }
        public string Email { get; set; }
        public string CreateStatus { get; set; }
        public DateTime LastConnect { get; set; }
        public bool IsValidAdmin { get; set; }
        public bool MMR { get; set; }
        public bool LowDiskSpace { get; set; }
        public bool RDP { get; set; }
        public bool DameWare { get; set; }
        public DirectoryIpAvailability FreeIP { get; set; }
        
        //Card
        public bool ServiceRunning { get; set; }
        public bool ShowAuditLog { get; set; }
        public UserTileConfiguration TileConfiguration { get; set; }
        public List<AdminTile> Tiles { get; set; }

        //Directory
        [Display(Name = "Select Bundle")]
        public string BundelId { get; set; }
        [Display(Name = "Select Directory")]
        public string DirectoryId { get; set; }
        public List<WorkspaceDirectory> Directories { get; set; }
        public List<WorkspaceBundle> Bundles { get; set; }
        [Display(Name = "Running Mode")]
        public string Mode { get; set; }
        public List<Amazon.WorkSpaces.RunningMode> RunningMode { get; set; }

        [Display(Name = "Encrypt Root Volume")]
        public bool EncryptRoot { get; set; }
        [Display(Name = "Encrypt User Volume")]
        public bool EncryptUser { get; set; }


        /// <summary>
        /// Unhealthy, Healthy and Stopped are strings while Disconnects is an int, so the view
        /// shows them as supplied and cannot sum them without parsing.
        /// </summary>
        public string Unhealthy { get; set; }
        public int Disconnects { get; set; }
        public string Healthy { get; set; }
        public string Stopped { get; set; }
        /// <summary>
        /// TotalWS is a double, so dividing an int count by it yields a fraction: 3 over 8.0 gives
        /// 0.375, whereas 3/8 in int arithmetic gives 0.
        /// </summary>
        public double TotalWS { get; set; }
        public double PUnhealthy { get; set; }
        public double PHealthy { get; set; }
        public double PStopped { get; set; }
        public int DirectoryCount { get; set; }
        public int AppCount { get; set; }
        //Workspace and Licensing
        public int UnsedWSCount { get; set; }
        public int AlwaysOn { get; set; }
        public int AutoStop { get; set; }

        /// <summary>
        /// Unlike the other counts it is nullable, so the view must tell null apart from zero;
        /// PStandBy is nullable too.
        /// </summary>
        public int? StandBy { get; set; }

        public int AutoDeleteScheduled { get; set; }

        public double PAllwaysOn { get; set; }
        public double PAutoStop { get; set; }
        public double PUnsedWSCount { get; set; }
        public double? PStandBy { get; set; }
        public int LicenseCount { get; set; }
        public double PLicenseCount { get; set; }
        public int Regions { get; set; }

        //Detail modal
        //Console
        public int Connected { get; set; }
        public double PConnected { get; set; }
        public int Orphaned { get; set; }
        public int ADDisabled { get; set; }
        public int Tasks { get; set; }
        public int Recommendations { get; set; }
        public List<Tag> Tags { get; set; }

        //AD
        public decimal? FreeC { get; set; }
        public decimal? FreeD { get; set; }

        //OS
        public string OsVersion { get; set; }
        public string Protocol { get; set; }

        //Monitoring
        public DescribeWorkspacesResponse WorkSpaceResponse { get; set; }
        public DescribeWorkspacesConnectionStatusResponse ConnectionResponse { get; set; }

        //Login
        public string ClientIp { get; set; }
        public string Platform { get; set; }
        public string UserDevice { get; set; }
        public DateTime? LastLogin { get; set; }

        //Session
        public DateTime? Updatetime { get; set; }

        public City City { get; set; }
    }
}
