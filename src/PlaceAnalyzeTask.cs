/*
 * Links image and video files in the media library to geographic places, running as a scanning
 * task that the base class drives one chunk at a time through ProcessChunk. QueryFiles and
 * ProcessFiles take turns as the active sub-task. On its first run QueryFiles loads the candidate
 * files, places and place-file links, and on every run it hands out the next batch of eight files.
 * ProcessFiles places each file either by finding an already detected file within
 * placeMatchParameter kilometres or by reverse-geocoding through SearchPlace and then matching or
 * creating a Place. The cached lists, detectedFiles and the current batch are shared between these
 * steps, library work goes through LibraryAdapter.Invoke, and changes are saved every 200 files
 * and once more at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Objects;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.IO;
using System.Windows.Threading;
using System.Xml;

using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts.MediaLibrary;
using Ellemex.Library;
using Ellemex.Library.Extensions;

using File = Ellemex.Framework.MediaLibrary.File;

namespace Ellemex.FileScannerLib
{
    /// <summary>
    /// Runs at low priority; the task ends when activeSubTask becomes null, either after the last
    /// batch or after any exception.
    /// </summary>
    public class PlaceAnalyzeTask : ScanningTask
    {
        /// <summary>
        /// Number of files per batch; ProcessFiles handles one whole batch per chunk call.
        /// </summary>
        private int chunkSize = 8;
        /// <summary>
        /// Only images and videos are analyzed; QueryFiles compares their lower-cased enum names
        /// with File.MediaKindString.
        /// </summary>
        private static IEnumerable<MediaKind> MediaKinds
        {
            get
            {
                yield return MediaKind.Image;
                yield return MediaKind.Video;
            }
        }

        /// <summary>
        /// The step that ProcessChunk runs next. QueryFiles and ProcessFiles set it to each other,
        /// and null ends the task.
        /// </summary>
        private Action activeSubTask;

        /// <summary>
        /// Enumerator over the current batch; QueryFiles replaces it on each call and Dispose
        /// releases it, while ProcessFiles iterates filesToProcess directly.
        /// </summary>
        private IEnumerator<File> itemEnumerator;
        /// <summary>
        /// Files not yet handed out; QueryFiles drops chunkSize entries from it per call and sets
        /// it to null once it takes a short batch.
        /// </summary>
        private IEnumerable<File> nextItems;
        /// <summary>
        /// Built once; being non-null is what keeps QueryFiles from reloading the caches on later
        /// calls.
        /// </summary>
        private IEnumerable allFilesToProcess;
        private IList<File> filesToProcess;
       
        //the places got from Resource table
        private List<Place> allPlaces;  
        /// <summary>
        /// Snapshot of the place-file links taken in QueryFiles. ProcessFiles reads existing links
        /// and masters from it, and this code never appends the links that Place.AddFile creates
        /// later.
        /// </summary>
        private List<PlaceFile> allplaceFiles;

        /// <summary>
        /// Files with coordinates mapped to their place; it is seeded from each place's master file
        /// and extended as ProcessFiles resolves files, and MatchedPlace searches it for the
        /// nearest neighbour. A null value is stored when geocoding found no place.
        /// </summary>
        private Dictionary<File, Place> detectedFiles = new Dictionary<File, Place> ();

        public static bool IsLicensed { get; set; }
        
        /// <summary>
        /// Used as the prefix of every request address in SearchPlace, followed by "/reverse?…", so
        /// a trailing slash here gives a doubled slash.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Nominatim")]
        public static string OSMNominatimServer { get; set; }

        /// <summary>
        /// Distance limit in kilometres, because GetDistance works with an Earth radius given in
        /// km. A file closer than this to a detected file joins that file's place; the constructor
        /// replaces the 3.0 default.
        /// </summary>
        private double placeMatchParameter = 3.0;

        /// <summary>
        /// Starts the task at QueryFiles; the base constructor already runs before the null check
        /// on libraryAdapter.
        /// </summary>
        public PlaceAnalyzeTask(LibraryAdapter libraryAdapter, double placeMatchParameter)
            : base(TaskPriority.Low, libraryAdapter, null, null)
        {
            if (libraryAdapter == null)
            {
                throw new ArgumentNullException("libraryAdapter");
            }
            activeSubTask = QueryFiles;

            this.placeMatchParameter = placeMatchParameter;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        protected override bool ProcessChunk()
        {
            try
            {
                if (activeSubTask != null)
                {
                    activeSubTask();
                }
            }
            catch (Exception e)
            {
                MHStackTrace.Instance.Trace(e);
                activeSubTask = null;
            }

            return (activeSubTask != null);
        }

        /// <summary>
        /// Builds the caches on the first call inside LibraryAdapter.Invoke, then on every call
        /// slices off the next batch and picks the next step.
        /// </summary>
        private void QueryFiles()
        {
            LibraryAdapter.Invoke ((mediaLibrary) =>
            {
                if (allFilesToProcess == null)
                {
                    // Gives the lower-cased enum names, such as "image" and "video", so that the
                    // filter can compare them with the stored string.
                    string[] mediaKindStrings = MediaKinds.Select((item) => (item.ToString().ToLowerInvariant())).ToArray();
                    
                    // Keeps visible image and video files whose StateInternal is null or has none
                    // of the bits in mask 320 set. Ordering by PKFile makes the batches follow key
                    // order.
                    allFilesToProcess = 
                        mediaLibrary.Entities.File.Where((file) => (mediaKindStrings.Contains(file.MediaKindString) && file.IsHidden == false))
                                    .Where((file) => (file.StateInternal == null ? true : (file.StateInternal & 320) == 0))
                                    .OrderBy((file) => (file.PKFile));

                    allPlaces = mediaLibrary.Entities.Place.ToList<Place>();

                    allplaceFiles = mediaLibrary.Entities.PlaceFile.ToList<PlaceFile>();

                    // Materialized once; later calls only slice this list and never query the
                    // files again.
                    nextItems = allFilesToProcess.OfType<File>().ToList();

                    // Maps a master file key to its place key. If a file is master of two places,
                    // Add throws, and ProcessChunk then traces the error and ends the task.
                    Dictionary<long, long> masterPlaceFile = new Dictionary<long, long>();

                    bool needToSave = false;
                    //add analyzed file to detectedFiles
                    foreach (IGrouping<long, PlaceFile> group in allplaceFiles.GroupBy((placeFile) => (placeFile.FKPlace)))
                    {
                        // Each place needs one master link; the first link flagged IsMaster in the
                        // group is used.
                        PlaceFile masterFile = group.Where((placeFile) => placeFile.IsMaster).FirstOrDefault();
                        if (masterFile == null)
                        {
                            // With no master flagged, the first linked file found with both
                            // coordinates set is preferred, and otherwise the group's first link
                            // is taken.
                            List<long> placeFileKeys = group.Select((placeFile) => (placeFile.FKFile)).ToList();
                            File masterFileCandidate = mediaLibrary.Entities.File.Where((file) => (file.Longitude != null && file.Latitude != null && placeFileKeys.Contains(file.PKFile))).FirstOrDefault();
                            if (masterFileCandidate != null)
                            {
                                masterFile = group.FirstOrDefault((pf) => pf.FKFile == masterFileCandidate.PKFile);
                            }
                            else
                            {
                                masterFile = group.FirstOrDefault();
                            }

                            // Flagging the link persists the choice, so later runs find the master
                            // directly; needToSave triggers the single save below.
                            masterFile.IsMaster = true;
                            needToSave = true;
                        }

                        masterPlaceFile.Add(masterFile.FKFile, group.Key);
                    }

                    //all place file rows
                    List<long> fileKeys = masterPlaceFile.Select((pair) => (pair.Key)).ToList();
                    // Loads all master files in one query rather than one query per place.
                    List<File> files = mediaLibrary.Entities.File.Where((file) => (fileKeys.Contains(file.PKFile))).ToList();

                    foreach (KeyValuePair<long, long> pair in masterPlaceFile)
                    {
                        File file = files.FirstOrDefault((item) => item.PKFile == pair.Key);
                        Place place = allPlaces.FirstOrDefault((item) => item.PKPlace == pair.Value);
                        // Only masters with coordinates and an existing place seed detectedFiles,
                        // because MatchedPlace casts their coordinates to double without null
                        // checks.
                        if (file != null && file.Latitude != null && file.Longitude != null && place != null)
                        {
                            //if one place is deleted, no detectedFiles to add.
                            detectedFiles.Add(file, place);
                        }
                    }

                    //aoid null exceptoin.
                    foreach (Place place in allPlaces)
                    {
                        // After this copy DisplayName equals OriginalName until DisplayName is
                        // changed, which is the condition ProcessFiles checks before renaming a
                        // place.
                        if (string.IsNullOrEmpty(place.OriginalName))
                        {
                            place.OriginalName = place.DisplayName;
                            needToSave = true;
                        }
                    }

                    //need to set isMater to save in catalog.
                    if (needToSave)
                    {
                        // Persists the master flags and name copies made above in one save.
                        mediaLibrary.Save(true);
                    }
                }
            }, DispatcherPriority.Normal);

            // With 20 files: the first call takes 8 and leaves 12, the second takes 8 and leaves
            // 4, the third takes 4 and, with fewer than 8, sets nextItems to null. The fourth call
            // then finds no batch and ends the task. With exactly 16 files, Skip leaves an empty
            // list, which ends the task in the same way.
            if (nextItems.IsNullOrEmpty() == false)
            {
                filesToProcess = nextItems.Take(chunkSize).ToList();

                nextItems = (filesToProcess.Count() == chunkSize) ? nextItems.Skip(chunkSize).ToList() : null;
            }
            else
            {
                filesToProcess = null;
            }

            // The previous batch's enumerator is released before a new one is created or the task
            // ends.
            if (itemEnumerator != null)
            {
                itemEnumerator.Dispose();
                itemEnumerator = null;
            }

            if (filesToProcess.IsNullOrEmpty() == false)
            {
                itemEnumerator = filesToProcess.GetEnumerator();

                activeSubTask = ProcessFiles;
            }
            else
            {
                activeSubTask = null;

                // Flushes the files counted since the last periodic save, so the final partial
                // group is saved as well.
                if (newPlaceFileCount > 0)
                {
                    newPlaceFileCount = 0;
                    LibraryAdapter.Invoke((mediaLibrary) => { mediaLibrary.Save(true); }, DispatcherPriority.Normal);
                }
            }
        }

        /// <summary>
        /// Files processed since the last save, counting every file in each batch whether or not it
        /// was linked.
        /// </summary>
        private int newPlaceFileCount;
        [SuppressMessage("Microsoft.Maintainability", "CA1505:AvoidUnmaintainableCode")]
        protected virtual void ProcessFiles()
        {
            List<PlaceFile> placeFiles = new List<PlaceFile>();
            LibraryAdapter.Invoke((mediaLibrary) =>
            {
                // Existing links for this batch, taken from the cached snapshot; Find below uses
                // the first link per file.
                placeFiles =
                    allplaceFiles.Where((placeFile) => filesToProcess.Any((item) => item.PKFile == placeFile.FKFile)).ToList();
            },DispatcherPriority.Normal);

            foreach (File file in filesToProcess)
            {
                // An abort leaves the remaining files of the batch unmarked, so a later run picks
                // them up again.
                if (IsAborted) break;

                //if need need not set State to place analyzed.
                bool needSetState = true;

                PlaceFile foundPlaceFile = placeFiles.Find((placeFile) => placeFile.FKFile == file.PKFile);
                // Missing or NaN coordinates, or values outside ±180 longitude and ±90 latitude,
                // count as no geo-data. Such a file loses any existing link but is still marked
                // analyzed.
                if (file.Longitude == null || double.IsNaN((double)file.Longitude) ||  (double)file.Longitude < -180 || (double)file.Longitude > 180 ||
                    file.Latitude == null || double.IsNaN((double)file.Latitude) || (double)file.Latitude < -90 || (double)file.Latitude > 90)
                {
                    //no geo-data
                    if(foundPlaceFile != null)
                    {
                        //delete placefile accordingly.although a guy let the latitude/conlongitude to the limited value.
                        LibraryAdapter.Invoke((mediaLibrary) => {PlaceFile.Delete(foundPlaceFile)  ;}, DispatcherPriority.Normal);
                    }
                }
                else
                {
                    Place place = null;
                    // First looks for a detected file within range; when one is found, its place
                    // is reused without any network request.
                    if(MatchedPlace((double)file.Longitude, (double)file.Latitude, file.PKFile, ref place))
                    {
                        //it is master file of old place, and the place name is same as city/county/region...
                        //just update the place name with new city or county or region..
                        if(foundPlaceFile != null && foundPlaceFile.IsMaster)
                        {
                            //get the place of the file, and place file of the place. 
                            Place fileNeighBorPlace = allPlaces.FirstOrDefault((item) => item.PKPlace == foundPlaceFile.FKPlace);
                            // A rename needs three things: the file is the master of its current
                            // place, the cached master of that place is this same file, and the
                            // place's display and original names are still equal.
                            PlaceFile fileNeighBorPlaceFirstFile = allplaceFiles.FirstOrDefault((item) => item.FKPlace == foundPlaceFile.FKPlace && item.IsMaster == true);

                            if(fileNeighBorPlace != null && fileNeighBorPlaceFirstFile != null && fileNeighBorPlaceFirstFile.FKFile == foundPlaceFile.FKFile
                                && fileNeighBorPlace.DisplayName == fileNeighBorPlace.OriginalName)
                            {
                                // Fetches a fresh lookup at this master file's position, which is
                                // a blocking network call.
                                GPSPlace neighborGPSPlace = SearchPlace((double)file.Longitude, (double)file.Latitude);
                                if (neighborGPSPlace != null)
                                {
                                    //find if there is availabe city/county/region/... to update
                                    string placeName = null;
                                    // The short-circuit leaves placeName as the first non-empty
                                    // name among City, County, Region, StateDistrict, State and
                                    // Country. For example, an empty City and a County "X" give
                                    // "X", and the remaining tests are not evaluated.
                                    if(!string.IsNullOrEmpty((placeName = neighborGPSPlace.City)) || 
                                        !string.IsNullOrEmpty((placeName = neighborGPSPlace.County)) ||
                                        !string.IsNullOrEmpty((placeName = neighborGPSPlace.Region)) ||
                                        !string.IsNullOrEmpty((placeName = neighborGPSPlace.StateDistrict)) ||
                                        !string.IsNullOrEmpty((placeName = neighborGPSPlace.State)) ||
                                        !string.IsNullOrEmpty((placeName = neighborGPSPlace.Country)))
                                    {
                                        if (!string.IsNullOrEmpty(placeName))
                                        {
                                            //update the place OriginalName and DisplayName, now place have DispalyName > OriginalName > GpsPlace > Location            
                                            fileNeighBorPlace.OriginalName = fileNeighBorPlace.DisplayName = placeName;
                                        }
                                    }
                                }
                            }
                        }
                        //found the neighbor match with place in filescanner resource, but not in detectedfiles list;
                        LibraryAdapter.Invoke((mediaLibrary) => 
                        {
                            // Moves the existing link to the neighbour's place or adds a new link.
                            // This branch does not add the file to detectedFiles, so a file
                            // matched through a neighbour never serves as a neighbour for later
                            // files.
                            if (place != null)
                            {
                                if(foundPlaceFile != null)
                                {
                                    //if in placefile table found this place, just update place lib for this place.
                                    foundPlaceFile.FKPlace = place.PKPlace;
                                }
                                else
                                {
                                    //else add file to place
                                    place.AddFile(file.PKFile);
                                }
                            }
                        }, DispatcherPriority.Normal);

                    }
                    else
                    {
                        // No detected file is within range, so the position is reverse-geocoded
                        // over the network.
                        GPSPlace GPSPlace = SearchPlace((double)file.Longitude, (double)file.Latitude);   //connect with server

                        LibraryAdapter.Invoke((mediaLibrary) => 
                        {
                            if (GPSPlace != null)
                            {
                                //find the place according to neighber or display name of the file.
                                Place temPlace = allPlaces.Find((item) => IsPlaceExisted(item, GPSPlace));
                                if (temPlace != null)
                                {                                
                                    if(foundPlaceFile != null)
                                    {
                                        //in placefile table, if already have placefile, just update linked place
                                        foundPlaceFile.FKPlace = temPlace.PKPlace;
                                    }
                                    else
                                    {
                                        //add the file in exist place
                                        temPlace.AddFile(file.PKFile);
                                    }

                                    // The indexer overwrites an existing entry instead of
                                    // throwing, so a file seen again is re-mapped.
                                    detectedFiles[file] = temPlace;
                                }
                                else
                                {
                                    //create a new place to add the file; if city or county or region is not valid value, the file will not belong to new place, just show in all place. so delete the file-place link!
                                    string placeName = null;
                                    // A new place is named after the most specific non-empty
                                    // level; CreatePlace still receives every level along with the
                                    // country code.
                                    if (!string.IsNullOrEmpty((placeName = GPSPlace.City)) ||
                                        !string.IsNullOrEmpty((placeName = GPSPlace.County)) ||
                                        !string.IsNullOrEmpty((placeName = GPSPlace.Region)) ||
                                        !string.IsNullOrEmpty((placeName = GPSPlace.StateDistrict)) ||
                                        !string.IsNullOrEmpty((placeName = GPSPlace.State)) ||
                                        !string.IsNullOrEmpty((placeName = GPSPlace.Country))) 
                                    {
                                        if (!string.IsNullOrEmpty(placeName))
                                        {
                                            Place newPlace = Place.CreatePlace(mediaLibrary.Entities, GPSPlace.City, GPSPlace.County, GPSPlace.Region, GPSPlace.StateDistrict, GPSPlace.State, GPSPlace.Country, GPSPlace.CountryCode, placeName);

                                            if (newPlace != null)
                                            {
                                                if (foundPlaceFile != null)
                                                {
                                                    foundPlaceFile.FKPlace = newPlace.PKPlace;
                                                }
                                                else
                                                {
                                                    newPlace.AddFile(file.PKFile);
                                                }

                                                // Adding the new place to the cache lets later files
                                                // in this run match it through IsPlaceExisted
                                                // instead of creating a duplicate.
                                                allPlaces.Add(newPlace);
                                                detectedFiles[file] = newPlace;

                                            }
                                        }
                                        else
                                        {
                                            if(foundPlaceFile != null)
                                            {
                                                //cannot find a valid place to add the file, delete it.
                                                PlaceFile.Delete(foundPlaceFile);
                                            }

                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Stores the file with a null place. A later file within range
                                // then matches it with a null place, and the Invoke in the
                                // neighbour branch does nothing, so that file is only marked
                                // analyzed.
                                detectedFiles[file] = null;
                                if(foundPlaceFile != null)
                                {
                                    //cannot find a valid place to add the file, delete it.
                                    PlaceFile.Delete(foundPlaceFile);
                                }
                                //detected no gps place, and network is abnormal, need to set the state to handle it latter
                                if(isNetWorkUnavailable)
                                {
                                    // On a network failure the file stays unanalyzed so a later
                                    // run retries it, although its link has already been deleted
                                    // above.
                                    needSetState = false;
                                }
                            }
                        }, DispatcherPriority.Normal);
                    }
                }
                if (needSetState)
                {
                    // Set for every file that was not skipped because of a network failure.
                    LibraryAdapter.Invoke((mediaLibrary) => { file.IsPlaceAnalyzed = true; }, DispatcherPriority.Normal);
                }
            }

            newPlaceFileCount += filesToProcess.Count;
            // With batches of 8, this saves once every 25 batches (25 × 8 = 200).
            if(newPlaceFileCount >= 200)
            {
                newPlaceFileCount = 0;
                LibraryAdapter.Invoke((mediaLibrary) => { mediaLibrary.Save(true); }, DispatcherPriority.Normal);
            }


            // Returns to QueryFiles, which either hands out the next batch or finishes the task.
            activeSubTask = QueryFiles;
        }

        [SuppressMessage("Microsoft.Design","CA1031:DoNotCatchGeneralExceptionTypes")]
        private GPSPlace SearchPlace(double longitude, double latitude)
        {
            isNetWorkUnavailable = false;
            if (longitude < -180 || longitude > 180 || latitude < -90 || latitude > 90)
            {
                return null;
            }

            // Holds the two-letter ISO language code of the UI culture, such as "de", and sends it
            // as accept-language so that names come back in that language.
            string countryCode = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // Invariant formatting keeps a decimal point in the coordinates whatever the current
            // culture, so 48.5 is written "48.5" and not "48,5". Latitude comes before longitude
            // in the query even though the method takes longitude first.
            HttpWebRequest hwr = WebRequest.Create(new Uri(String.Format(CultureInfo.InvariantCulture,"{0}/reverse?format=xml&lat={1}&lon={2}&accept-language={3}&addressdetails=1", OSMNominatimServer, latitude, longitude, countryCode))) as HttpWebRequest;

            Stream serverResponseStream = null;
            try
            {
                // Copies the body into memory so the response can be disposed before parsing; any
                // exception from GetResponse marks the network as unavailable.
                using (WebResponse response = hwr.GetResponse()) serverResponseStream = CopyStream(response.GetResponseStream());
            }
            catch(Exception e)
            {
                MHStackTrace.Instance.Trace(e);
                isNetWorkUnavailable = true;
            }
            if(serverResponseStream == null)
            {
                return null;
            }
            string CountryCode = null;
            string Country = null;
            string State = null;
            string StateDistrict = null;
            string Region = null;
            string County = null;
            string City = null;

            bool getResult = false;

            try
            {                
                // Ignoring DTDs and clearing the resolver keeps the reader from fetching external
                // resources while parsing.
                XmlTextReader textReader = new XmlTextReader(serverResponseStream);
                textReader.DtdProcessing = DtdProcessing.Ignore;
                textReader.XmlResolver = null;

                //jump to status key
                if (textReader.ReadToDescendant("reversegeocode"))
                {
                    //read the key value
                    do
                    {
                        // Scans the nodes that follow the root for addressparts; once it is found,
                        // the inner loops read it and then drain the reader, which also ends this
                        // outer loop.
                        if (textReader.Name == "addressparts")
                        {
                            getResult = true;

                            // For each recognised element the reader steps onto its text node and
                            // takes the value; unknown elements are skipped through continue.
                            while (textReader.Read())
                            {
                                if (textReader.NodeType == XmlNodeType.Element)
                                {
                                    switch (textReader.Name)
                                    {
                                        case "country_code":
                                            textReader.Read();
                                            CountryCode = textReader.Value;
                                            break;
                                        case "country":
                                            textReader.Read();
                                            Country = textReader.Value;
                                            break;
                                        case "state":
                                            textReader.Read();
                                            State = textReader.Value;
                                            break;
                                        case "state_district":
                                            textReader.Read();
                                            StateDistrict = textReader.Value;
                                            break;
                                        case "region":
                                            textReader.Read();
                                            Region = textReader.Value;
                                            break;
                                        case "county":
                                            textReader.Read();
                                            County = textReader.Value;
                                            break;
                                        case "city":
                                            textReader.Read();
                                            City = textReader.Value;
                                            break;
                                        default:
                                            continue;
                                    }
                                }
                                else if ((textReader.NodeType == XmlNodeType.EndElement) && (textReader.Name == "addressparts"))
                                {
                                    // Leaves the field loop at the closing addressparts tag; the
                                    // drain loop after it then consumes the rest of the document.
                                    break;
                                }
                            }

                            while (textReader.Read());
                        }

                    } while (textReader.Read());
                }
            }
            catch (Exception e)
            {
                // Parse errors are traced only. If addressparts was already reached, getResult is
                // true and the fields read so far are still returned.
                MHStackTrace.Instance.Trace(e);
            }
            if (!getResult)
            {
                return null;
            }

            // Argument order here is country code, country, state, state district, region, county,
            // city.
            return new GPSPlace(CountryCode, Country, State, StateDistrict, Region, County, City);
        }

        /// <summary>
        /// Copies the stream into a MemoryStream in 1 KB blocks until Read returns 0, then rewinds
        /// it to the start so the XML reader sees the whole body.
        /// </summary>
        private Stream CopyStream(Stream source)
        {
            Stream targetStream = new MemoryStream();

            byte[] buffer = new byte[1024];
            int byteRead = 0;
            while ((byteRead = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                targetStream.Write(buffer, 0, byteRead);
            }
            targetStream.Position = 0;

            return targetStream;
        }
        
        /// <summary>
        /// Finds the nearest detected file strictly closer than placeMatchParameter, skipping the
        /// file itself, and leaves place untouched when there is no match. With a limit of 3.0 and
        /// neighbours at 2.5 and 1.2 km, the 1.2 km neighbour's place wins, and a neighbour at
        /// exactly 3.0 does not match.
        /// </summary>
        private bool MatchedPlace(double longitude, double latitude, long fileKey, ref Place place )
        {
            bool matched = false;
            double distance = this.placeMatchParameter;

            foreach (KeyValuePair<File, Place> pair in detectedFiles)
            {
                if(pair.Key.PKFile != fileKey)
                {       
                    //if keys are same, calc distance is useless
                    double tempDistance = GetDistance((double)pair.Key.Latitude, (double)pair.Key.Longitude, latitude, longitude);
                    if(tempDistance < distance)
                    {
                        place = pair.Value;
                        distance = tempDistance;
                        matched = true;
                    }
                }
            }
            return matched;
        }

        /// <summary>
        /// Degrees to radians; for example, 180 gives π.
        /// </summary>
        private static double rad(double d)
        {
            return d * Math.PI / 180.0;
        }

        /// <summary>
        /// Equatorial radius in kilometres, which makes every distance here a kilometre value.
        /// </summary>
        private const double EARTH_RADIUS = 6378.137;
        /// <summary>
        /// Haversine great-circle distance rounded to four decimals. For two points one degree of
        /// latitude apart on the same meridian, a = 0.0174533 and b = 0, so the result is a ×
        /// 6378.137 ≈ 111.3195 km.
        /// </summary>
        public static double GetDistance(double latitude1, double longitude1, double latitude2, double longitude2)
        {
            //according to latitude and longitude to get the distance between two locations
            double radLat1 = rad(latitude1);
            double radLat2 = rad(latitude2);

            double a = radLat1 - radLat2;
            double b = rad(longitude1) - rad(longitude2);

            double result = 2 * Math.Asin(Math.Sqrt(Math.Pow(Math.Sin(a / 2), 2) + Math.Cos(radLat1) * Math.Cos(radLat2) * Math.Pow(Math.Sin(b / 2), 2))) * EARTH_RADIUS;
                
            return Math.Round(result * 10000)/10000;
        }
        /// <summary>
        /// Written by SearchPlace and read by ProcessFiles right after the call, so it describes
        /// only the most recent lookup.
        /// </summary>
        private bool isNetWorkUnavailable;
        //old place and GPS place
        private bool IsPlaceExisted(Place place, GPSPlace GPSPlace)
        {
            //care about abroad
            if(place != null && string.Compare(place.Country, GPSPlace.Country, StringComparison.OrdinalIgnoreCase) == 0)
            {
                //find equal neighbor country+city
                if (!(string.IsNullOrEmpty(place.City) && string.IsNullOrEmpty(GPSPlace.City)))
                {
                    // The countries must already match case-insensitively. The most specific level
                    // at which either side has a value then decides alone: if the place has a city
                    // and the lookup has none, the result is false even when their counties agree.
                    return string.Compare(place.City, GPSPlace.City, StringComparison.OrdinalIgnoreCase) == 0;
                }
                //find equal neighbor country+county
                else if (!(string.IsNullOrEmpty(place.County) && string.IsNullOrEmpty(GPSPlace.County)))
                {
                     return string.Compare(place.County, GPSPlace.County, StringComparison.OrdinalIgnoreCase) == 0;
                }
                //find equal neighbor country+region
                else if (!(string.IsNullOrEmpty(place.Region) && string.IsNullOrEmpty(GPSPlace.Region)))
                {
                     return string.Compare(place.Region, GPSPlace.Region, StringComparison.OrdinalIgnoreCase) == 0;
                }
                //find equal neighbor country+stateDistricts
                else if (!(string.IsNullOrEmpty(place.StateDistrict) && string.IsNullOrEmpty(GPSPlace.StateDistrict)))
                {
                     return string.Compare(place.StateDistrict, GPSPlace.StateDistrict, StringComparison.OrdinalIgnoreCase) == 0;
                }
                //find equal neighbor country+state
                else if (!(string.IsNullOrEmpty(place.State) && string.IsNullOrEmpty(GPSPlace.State)))
                {
                     return string.Compare(place.State, GPSPlace.State, StringComparison.OrdinalIgnoreCase) == 0;
                }
                else
                {
                    // Reached only when every finer level is empty on both sides, so matching
                    // countries alone count as the same place.
                    return string.Compare(place.Country, GPSPlace.Country, StringComparison.OrdinalIgnoreCase) == 0;
                }
            }

            // A null place or a different country never matches.
            return false;
        }

        protected override void OnTaskStarted()
        {
            base.OnTaskStarted();
            // Logs the start with the current local time.
            Trace.TraceInformation("PlaceAnalyze Task Started: " + DateTime.Now);
        }

        protected override void OnTaskCompleted()
        {
            base.OnTaskCompleted();
            // Logs the completion with the current local time.
            Trace.TraceInformation("PlaceAnalyze Task Completed: " + DateTime.Now);
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the current batch enumerator after the base class has disposed its own
            // resources.
            base.Dispose(disposing);

            if (itemEnumerator != null)
            {
                itemEnumerator.Dispose();
                itemEnumerator = null;
            }
        }
    }
}
