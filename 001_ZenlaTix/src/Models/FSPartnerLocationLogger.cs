/*
 * Records a partner's current GPS position as a local FSPartnerLocs row. The location service
 * supplies coordinates, site time zone, log time and GPS status, and AddToFSPartnerLocation copies
 * them onto the record given to the constructor. It then saves that record, marked for removal
 * after upload.
 */
using System;

namespace ZenlaTix.Models
{
    using System.Threading.Tasks;

    using ZenlaTix.Interfaces;

    public class FSPartnerLocationLogger
    {
        private readonly ILocationLoggingService locationLoggingService;

        private FSPartnerLocs FSPartnerLocs { get; set; }

        public FSPartnerLocationLogger(ILocationLoggingService loggerService, FSPartnerLocs fsPartnerLocs)
        {
            this.locationLoggingService = loggerService ?? throw new System.ArgumentNullException("locationLoggingService");
            this.FSPartnerLocs = fsPartnerLocs ?? throw new ArgumentNullException("FSPartnerLocs");
        }

        public async Task AddToFSPartnerLocation()
        {
            try
            {
                using (var partnerLocs = new ZenlaTix.REST.DatabaseIntegration<FSPartnerLocs>(true, null, null))
                {
                    this.FSPartnerLocs.RowPointer = Guid.NewGuid().ToString();
                    this.FSPartnerLocs.Latitude = locationLoggingService.Latitude;
                    this.FSPartnerLocs.Longitude = locationLoggingService.Longitude;
                    
                    // Without a site time zone no location date can be computed, so nothing is
                    // saved, although the record already carries the new RowPointer and
                    // coordinates.
                    if (locationLoggingService.SiteTimeZone == null)
                    {
                        Shared.WriteToLog(false, "AddToFSPartnerLocation", "Site Time Zone missing skipping logging.");
                        return;
                    }
                    
                    this.FSPartnerLocs.LocDate = locationLoggingService.GetLocationDate(locationLoggingService.SiteTimeZone, locationLoggingService.CurrentLogDateTime);
                    
                    this.FSPartnerLocs.RemovePostUpload = true;
                    this.FSPartnerLocs.GpsOnline = locationLoggingService.GpsOnline;
                    
                    await partnerLocs.SaveAsync(this.FSPartnerLocs);
                }
            }
            catch (Exception e)
            {
                // Failures are only logged; callers are never told that the save did not happen.
                Shared.WriteToLog(false, "AddToFSPartnerLocation", e.Message);
            }
        }
    }
}
