/*
 * Decodes IRIG time frames from a stream of edge tags. Each enqueue method drops edges closer than
 * 10,000,000 tag units to the last accepted edge, stores the rest sorted by tag with their
 * channel, and keeps only the newest 200 edges, which is 100 pulses. After every enqueue the
 * window is checked; when it holds alternating rising and falling edges whose widths put markers
 * where a frame needs them, the decoder builds a message and NewIrigWordReady stays set until
 * RetrieveLatestIrigMessage is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravario.DAQ.LINTagV1;

namespace Dravario.DAQ.vTDC.Irig;

public class IrigStreamHandler
{
    public bool NewIrigWordReady;
    private IrigMessage _latestIrigMessage;
    private int risingChannel;
    private int fallingChannel;
    private ulong _lastEventTag = 0;

    /// <summary>
    /// Key is the edge tag and value the channel; as a SortedList, Add throws on a tag already
    /// present, and RemoveAt(0) drops the oldest edge.
    /// </summary>
    private SortedList<ulong, int> _list;

    public IrigStreamHandler(int risingChannel, int fallingChannel)
    {
        NewIrigWordReady = false;
        _latestIrigMessage = null;
        _list = new SortedList<ulong, int>(201);
        this.risingChannel = risingChannel;
        this.fallingChannel = fallingChannel;
        _lastEventTag = 0;
    }

    public void EnqueueRawEvents(RawEvent singleEvent)
    {
        if (singleEvent.Channel != risingChannel && singleEvent.Channel != fallingChannel) return;

         var decodedEvents = new ulong[11];
         var nrOfEvents = singleEvent.Decode(decodedEvents.AsSpan());
         for (var i = 0; i < nrOfEvents; i++)
         {
             var event_tag = decodedEvents[i];
             
             //DEBOUNCE:
             // skip, if next edge arrives too soon
             if (event_tag - _lastEventTag < 10000000) continue;
             
             _list.Add(event_tag, singleEvent.Channel);
             if (_list.Count() > 200) _list.RemoveAt(0);
             _lastEventTag = decodedEvents[i];
         }
         
         evaluateBuffers();

    }

    public void EnqueueDecodedTags(ulong[] tags, bool risingChannelTrue = true)
    {
        for (int i = 0; i < tags.Length; i++)
        {
            ulong eventTag = tags[i];
            //DEBOUNCE:
            // skip, if next edge arrives too soon
            if (eventTag - _lastEventTag < 10000000) continue;
            int channel = risingChannel;
            if (!risingChannelTrue) channel = fallingChannel;
            _list.Add(eventTag, channel);
            if (_list.Count() > 200) _list.RemoveAt(0);
            _lastEventTag = tags[i];
        }
        evaluateBuffers();
    }
    
    public void EnqueueDecodedTag (ulong tag, bool risingChannelTrue = true)
    {
        if (tag - _lastEventTag < 10000000) return;
        int channel = risingChannel;
        if (!risingChannelTrue) channel = fallingChannel;
        _list.Add(tag, channel);
        if (_list.Count() > 200) _list.RemoveAt(0);
        _lastEventTag = tag;
        evaluateBuffers();
    }

    private void evaluateBuffers()
    {
        // Fewer than 200 edges cannot form the 100 pulses of a frame.
        if (_list.Count() < 200) return;

        if (!checkListValidityForParsing()) return;
        var answer = bitArrayFromEdges();

        _latestIrigMessage = IrigDecoder.IrigMessageFromSortedList(_list, answer);
        NewIrigWordReady = true;
    }

    /// <summary>
    /// The flag is cleared either way, but the message stays stored, so a second call returns it
    /// again.
    /// </summary>
    public IrigMessage RetrieveLatestIrigMessage()
    {
        if (_latestIrigMessage == null)
        {
            NewIrigWordReady = false;
            return null;
        }

        NewIrigWordReady = false;
        return _latestIrigMessage;
    }

    // first: Check validity of the sortedList:
    // edges must alternate between falling and rising channel. beginning with rising channel
    private bool checkListValidityForParsing()
    {
        //check first position:
        if (_list.Values[0] != risingChannel) return false;
        //check other alterations:
        for (var i = 0; i < 200; i++)
        {
            // Even slots must be rising and odd slots falling, so each key pair read by
            // evaluateBit is one pulse.
            if (i % 2 == 0 && _list.Values[i] != risingChannel) return false;
            if (i % 2 == 1 && _list.Values[i] != fallingChannel) return false;
        }

        //check control bits:
        var answer = bitArrayFromEdges();
        // Slots 0 and 1 and every tenth slot must be markers; otherwise the window is not at a
        // frame start and the next edge shifts it by one.
        if (answer[0] != 2 || answer[1] != 2) return false;
        
        int[] positions = { 10, 20, 30, 40, 50, 60, 70, 80, 90 };
        foreach (var pos in positions)
            if (answer[pos] != 2) 
            { 
                Console.WriteLine("pos marker fuckup");
                return false;
            }
        
        return true;

    }

    //fill up a bit array of size 100 with values from the sortedlist.
    private int[] bitArrayFromEdges()
    {
        var bitArray = new int[100];
        for (var i = 0; i < 100; i++)
        {
            bitArray[i] = evaluateBit(i);
        }

        return bitArray;
    }

    //each bit consists of two edges. from an index in range(0,99) calculate the difference between the edges
    //and call handleDiff to transform it in one of [0,1,2]
    private int evaluateBit(int position)
    {
        var risingEdge = position * 2;
        // The pulse width; for example, edges at 1.0e9 and 6.0e9 give 5.0e9, which handleDiff
        // reads as 1.
        ulong diff = _list.Keys[risingEdge + 1] - _list.Keys[risingEdge];
        return handleDiff(diff);
    }

    private int handleDiff(ulong diff)
    {
        // Windows of 0.1e9 either side of 8e9, 5e9 and 2e9 give marker, one and zero; any other
        // width gives 3.
        if (diff > 7.9e9 && diff < 8.1e9) return 2;
        if (diff > 4.9e9 && diff < 5.1e9) return 1;
        if (diff > 1.9e9 && diff < 2.1e9) return 0;
        return 3;
    }
}
