using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dravario.DAQ.LINTagV1;
using Dravario.DAQ.vTDC.Irig;
using Dravario.Base.D7;
using System.Threading;


namespace Dravario.DAQ.Sync
{
    /// <summary>
    /// Reads IRIG messages from every file in the constructor and blocks until done, so a
    /// constructed instance is always ready.
    /// </summary>
    public class IRIG_Aligner
    {
        private List<string> _paths;
        private (int first, int last) _valid_irig_range = (0, int.MaxValue);
        public bool IsReady => _ready.IsSet;
        public void WaitUntilReady() => _ready.Wait();
        private int _reference_file = 0;
        public (int first, int last) ValidUnixRange => _valid_irig_range;  // the range of irig time values that are present in all files
        public int ReferenceFileIndex => _reference_file;  // the index of the file that is used as reference for the irig time (the one with the latest start)
        public int FileCount => _paths.Count;
        public IReadOnlyList<string> Paths => _paths;
        private List<List<IrigMessage>> _all_irig_messages;
        private Dictionary<int, List<long>> _offsets;  // mapping from fileIndex to the list of offsets for each irig message of this file

        private readonly ManualResetEventSlim _ready = new ManualResetEventSlim(false);
        public IRIG_Aligner(List<string> paths)
        {
            _paths = paths;
            _offsets = new Dictionary<int, List<long>>();
            _valid_irig_range = (0, Int32.MaxValue);
            _reference_file = 0;
            _all_irig_messages = new List<List<IrigMessage>>();

            var t = align_irig();
            // Blocking wait on the async alignment; exceptions come out wrapped in an
            // AggregateException.
            t.Wait();
            _ready.Set();
        }

        // liest fuer alle Dateien alle irig nachrichten und ermittelt dazu von der referenzdatei den offset zum tag der von der referenzdatei.
        // dann etwas hacky: wird als offset-liste fuer jede datei hinterlegt.
        // ist dieser offset dann nur >0, wenn die tags passend abgelatstet sind
        private async Task align_irig()
        {
            // step 1: read irig messages from all files. For this, we need to decode the .d7 files and use the IrigStreamHandler to get the IrigMessages.
            // we can assume that all files are processed correctly and the IrigStreamHandler is able to find valid IRIG messages in all files.
            // we just have to check the variable "NewIrigWordReady" to save the output.
            var irig_tasks = new List<Task<List<IrigMessage>>>(_paths.Count);
            
            for (int i = 0; i < _paths.Count; i++)
            {
                // Each file gets its own reader, so the tasks share no reader state.
                var tmpReader = new D7FileReader(_paths[i], "", "");
                irig_tasks.Add(Task.Run(() => evaluate_irig_LINCam(tmpReader)));
            }
            
            // Not resumed on the caller's context: the constructor blocks that thread.
            List<IrigMessage>[] irig_messages = await Task.WhenAll(irig_tasks).ConfigureAwait(false);

            // irig_messages = Liste (pro Datei) mit Listen an IRIG-messages
            var my_irig_messages = irig_messages.ToList();                    

            // find the start of the valid irig message range: 
            int max_time_start = 0;
            int min_time_end = Int32.MaxValue;
            int reference_file = 0;

            // find start of valid region of all files, the file with the latest start becomes the reference:
            for (int i = 0; i < my_irig_messages.Count; i++)
            {
                // Every file must have at least one decoded message, or indexing [0] and Last()
                // throws.
                max_time_start = Math.Max(max_time_start, my_irig_messages[i][0].RealUnixtime);
                min_time_end = Math.Min(min_time_end, my_irig_messages[i].Last().RealUnixtime);
                // On a tie the later file index becomes the reference.
                if (max_time_start == my_irig_messages[i][0].RealUnixtime)
                    reference_file = i;
            }

            // the irig message valid range is now [max_time_start, min_time_end]
            (int, int) irig_range = (max_time_start, min_time_end);

            // first irig message of the reference file within the valid range
            int reference_start = 0;
            // If no message reaches the range start, reference_start stays 0.
            for (int i = 0; i < my_irig_messages[reference_file].Count; i++)
            {
                if (my_irig_messages[reference_file][i].RealUnixtime >= irig_range.Item1)
                {
                    reference_start = i;
                    break;
                }
            }
            
            // calculate the offsets for each valid irig message of each file
            // mapping from fileIndex to the list of offsets for each irig message of this file
            var databatches_my_offsets = new Dictionary<int, List<long>>();   

            // target data of this method:
            //foreach file in my_irig_messages, struct of {file_index, list<offsets >}       

            for (int file_index = 0; file_index < my_irig_messages.Count; file_index++)
            {
                // The reference file gets no entry in the offset table; callers return 0 for it.
                if (file_index == reference_file) continue;

                // create a new list for the offsets of this file
                databatches_my_offsets[file_index] = new List<long>(my_irig_messages[file_index].Count);
                // Matching starts each file at the reference's first in-range message.
                int search_start = reference_start;
                // iterate over all irig messages of this file
                for (int time_index = 0; time_index < my_irig_messages[file_index].Count; time_index++)
                {
                    // Messages before the common start are skipped.
                    if (my_irig_messages[file_index][time_index].RealUnixtime >= irig_range.Item1)
                    {
                        // Messages are in time order, so the first one after the common end stops
                        // the scan.
                        if (my_irig_messages[file_index][time_index].RealUnixtime > irig_range.Item2) break;

                        //compare to tags and calc corresponding Tag of irig message to reference file of irig
                        for (int i = search_start; i < my_irig_messages[reference_file].Count; i++)
                        {
                            // find tag(s) from referenceFile that occured in the irig message:
                            if (my_irig_messages[file_index][time_index].RealUnixtime ==
                                my_irig_messages[reference_file][i].RealUnixtime)
                            {
                                // search_start moves by one per match, not to the matched index,
                                // so later scans can recheck earlier reference entries.
                                search_start++;
                                // write an offset for each tag in the irig message:
                                long offset = (long)(my_irig_messages[file_index][time_index].CorrespondingTag -
                                                     my_irig_messages[reference_file][i]
                                                         .CorrespondingTag); //should not be negative.
                                databatches_my_offsets[file_index].Add(offset);
                            }
                        }
                    }
                }
            }

            // write data to attributes
            _valid_irig_range = irig_range;
            _offsets = databatches_my_offsets;
            _reference_file = reference_file;
            _all_irig_messages = my_irig_messages;
        }

        //reads a LIN CAM dataset, looks for irig messages and returns an array of irig messages
        private List<IrigMessage> evaluate_irig_LINCam(D7FileReader reader)
        {
            var my_irig_messages = new List<IrigMessage>();
            
            // Channel numbers are only labels that tell the handler which edges are rising and
            // which falling.
            const int event_channel = 1;                       
            const int gpio_channel = 8;

            var irigStreamHandler = new IrigStreamHandler(event_channel, gpio_channel);
            
            // read datasets  
            var value_info = reader.Datasets["/gpio/value"];
            var time_info = reader.Datasets["/gpio/time"];
            var value_data = (short[])reader.Read("/gpio/value", 0, (int)value_info.Items); 
            var time_data = (ulong[])reader.Read("/gpio/time", 0, (int)time_info.Items); 

            //korrektur von timing sollte nicht noetig sein, denn die D7Datei stimmt schon. 
            long correction_faktor = 0;
    
            //cookbook: expected feeding order of irig enqueue function: ascending tags, rising channel before falling (that's why we have two lists)
            List<ulong> risingEdgeTags = new List<ulong>();
            List<ulong> fallingEdgeTags = new List<ulong>();
            // A zero value marks a falling edge, any other value a rising one.
            for (int i = 0; i < value_data.Length; i++)
            {
                if (value_data[i] == 0)
                    fallingEdgeTags.Add(time_data[i + correction_faktor]);
                if (value_data[i] != 0)
                    risingEdgeTags.Add(time_data[i+correction_faktor]);
            }

            //feed irigStreamHandler
            int r = 0;
            int f = 0;

            // Feeds edges in alternating rising/falling pairs, as the parity check expects; once
            // either list runs out, the surplus of the other is never fed.
            while (r < risingEdgeTags.Count() && f < fallingEdgeTags.Count())
            {
                // A falling edge before the rising one ends a pulse whose start was not recorded.
                if (fallingEdgeTags[f] < risingEdgeTags[r]) { f++; continue; }
                irigStreamHandler.EnqueueDecodedTag(risingEdgeTags[r], true);
                r++;
                irigStreamHandler.EnqueueDecodedTag(fallingEdgeTags[f], false);
                f++;

                // Polled after every pair; each enqueue can complete a frame.
                if (irigStreamHandler.NewIrigWordReady)
                {
                    var current_irig_message = irigStreamHandler.RetrieveLatestIrigMessage();

                    if (current_irig_message != null)
                    {
                        my_irig_messages.Add(current_irig_message);
                    }
                }
            }

            return my_irig_messages;
        }

        /// <summary>
        /// Gets the offset for a given file index at a specific unix second.
        /// </summary>
        /// <param name="fileIndex"></param>
        /// <param name="unixSecond"></param>
        /// <returns></returns>
        public long GetOffsetForFileSecond(int fileIndex, int unixSecond)
        {
            if (fileIndex == _reference_file)
            {
                return 0; //shortcut for reference file!
            }

            if (!_offsets.TryGetValue(fileIndex, out var offsets) || offsets.Count == 0)
            {
                return 0;
            }

            // Find the IRIG message for this second
            var messages = _all_irig_messages[fileIndex];
            int msgIdx = messages.FindIndex(m => m.RealUnixtime >= unixSecond);
            // Seconds past the last message use the last available offset.
            if (msgIdx < 0) msgIdx = messages.Count - 1;
            // The offsets start at the file's first message in the valid range.
            msgIdx -= messages.FindIndex(m => m.RealUnixtime >= _valid_irig_range.first);
            if (msgIdx >= offsets.Count) msgIdx = offsets.Count - 1;
            if (msgIdx < 0) msgIdx = 0;

            return offsets[msgIdx];
        }

        /// <summary>
        /// Estimates the unix second for a given tag in a file.
        /// </summary>
        /// <param name="fileIndex"></param>
        /// <param name="tag"></param>
        /// <returns></returns>
        public int EstimateUnixSecondFromTag(int fileIndex, ulong tag)
        {
            // Finds the latest message whose tag is at or before the given tag; if there is none,
            // the first message is used.
            var messages = _all_irig_messages[fileIndex];
            int bestIdx = 0;
            ulong bestTag = 0;

            for (int i = 0; i < messages.Count; i++)
            {
                ulong msgTag = messages[i].CorrespondingTag;
                if (msgTag <= tag && msgTag >= bestTag)
                {
                    bestIdx = i;
                    bestTag = msgTag;
                }
                // Stops early because tags rise with index.
                if (msgTag > tag) break;
            }

            return messages[Math.Max(0, bestIdx)].RealUnixtime;
        }

        /// <summary>
        /// Gets the constant offset (at the beginning of the valid range).
        /// </summary>
        /// <param name="fileIndex"></param>
        /// <returns></returns>
        public long GetConstantOffset(int fileIndex)
        {
            if (fileIndex == _reference_file) return 0;

            if (_offsets.TryGetValue(fileIndex, out var offsets) && offsets.Count > 0)
            {
                return offsets[0];
            }
            return 0;
        }

        /// <summary>
        /// Gets the valid tag range for a given file (the tags that are within the valid IRIG message range for this file).
        /// </summary>
        /// <param name="fileIndex"></param>
        /// <returns></returns>
        public (ulong first, ulong last) GetValidTagRange(int fileIndex)
        {
            var (firstUnix, lastUnix) = _valid_irig_range;
            var messages = _all_irig_messages[fileIndex];

            // Find first message within valid range
            int firstIdx = 0;
            for (; firstIdx < messages.Count && messages[firstIdx].RealUnixtime < firstUnix; firstIdx++) { }

            // Both ends set to ulong.MaxValue mean no message of this file lies in the common
            // range.
            if (firstIdx >= messages.Count)
                return (ulong.MaxValue, ulong.MaxValue);  //none available for this file!

            // Find last message within valid range
            int lastIdx = firstIdx;
            for (; lastIdx + 1 < messages.Count && messages[lastIdx + 1].RealUnixtime <= lastUnix; lastIdx++) { }

            ulong firstTag = messages[firstIdx].CorrespondingTag;
            // The end is the tag of the first message after the range, so the range is half-open;
            // when no such message exists, it is ulong.MaxValue.
            ulong lastTag = lastIdx + 1 < messages.Count ? messages[lastIdx + 1].CorrespondingTag : ulong.MaxValue;

            return (firstTag, lastTag);
        }
    }
}
