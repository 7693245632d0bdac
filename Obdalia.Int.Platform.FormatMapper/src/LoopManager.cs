using System;
using System.Collections.Generic;
using System.Linq;
using Obdalia.Pub.Map;

namespace Obdalia.Int.Platform.FormatMapper
{
    /// <summary>
    /// State per loop: whether its next creation is skipped, and which parent loops it created
    /// implicitly.
    /// </summary>
    public class LoopManagerEntry
    {
        public int LoopId = -1;
        public bool SkipCreation = false;
        public int? InferredCreationLoop = null;
        public List<int> InferredLoops = new List<int>();
    }
    public class LoopManager
    {
        private ITokenMapper _tokenMapper = null;
        private List<LoopManagerEntry> _loopEntries = new List<LoopManagerEntry>();

        /// <summary>
        /// One entry is made for each loop the token mapper holds at this point. Loops that appear
        /// later get no entry.
        /// </summary>
        public LoopManager(ITokenMapper TokenMapper, Format FormatMapper = null)
        {
            _tokenMapper = TokenMapper;
            foreach (ILoopTableEntry entryLoop in _tokenMapper.Loops)
            {
                _loopEntries.Add(
                    new LoopManagerEntry()
                    {
                        LoopId = entryLoop.Id
                    });
            }
        }

        /// <summary>
        /// Prepares the token mapper manager environment to assign the token value to the active loop
        /// </summary>
        /// <param name="LoopId">Id of the TC_LOOP_TABLE entry to activate</param>
        /// <remarks>
        /// Here's all the logic to know what loop to activate in the token mapper and linked output
        /// if multiple loops and value routing is required
        /// 
        /// Basically the most complex example is the following:
        /// 
        /// Model: P1,P2,P3:{A,{B1,B2,B3:{C,{D1,,D2:{E,{F1,F2,F3,>:{G,{H1,H2,H3},<:{},G1,G2,G3}}},I1,I2}},>:{ABC,{X,Y,Z}},<:{},O1,O2}
        /// 
        /// Flow: [P1,1]->[P1,2]->[P3,1]->[P3,2]->[P2,1]->[P2,2]
        /// 
        /// The f tokens will follow the value routing traversing loop A, then B then C, etc. in that order to output the
        /// values after the mapping:
        /// 
        /// 1) [P1,1],[P1,2],[P1,3],[P1,4],[P1,5]
        /// 2) [P3,1],[P3,2]
        /// 3) [P2,1],[P3,2]
        /// 
        /// In this case:
        /// 
        /// a) The step #1 works fine since its a single loop, commit LD1, add loop LA and write A1, add loop LA again, commit LD1,
        /// add loop LD1 and write D11 and D12
        /// 
        /// b) The step #2 is where things get complicated since you have to traverse flow to reach loop LA and commit it along
        /// with its detail tree LD1, LD2, LD3 (i.e. writing B1 and/or B2 and/or B3 is still pending hence the required tree commit),
        /// create loop LA (again) and then add loop LE2 and write E21
        /// 
        /// c) The step #3 follows buts need to add loop LD1 (again) and write D12 then navigate loop LD2 until loop LD2 is reached
        /// to then add loop LD2 and write D22. In this case, loop LD1 was last created and now needs to traverse until loop LD2
        /// has been reached skipping loops that were not created (e.g. no value mapped)
        /// 
        /// Note: LE1 had no data to output given all values were ignored by the filter operator
        /// 
        /// To accomplish this and avoid having the integration developer need to take care of this, I chose
        /// to implement what you see below and deal with it in the integration plugin. As for future plugin
        /// types, this logic could be abstracted to the tokenmapper level (ideally) where things would go
        /// as follows:
        /// 
        /// 1) a) staging LD1, b) add LA, c) add LD1 - since its already staged, and d) write tokens A1
        /// 2) a) commit LD1, b) add LD2, c) add LD3
        ///    d) commit LD1, LD2 and LD3, e) add LA, f) write tokens B1, g) navigate LE1, h) commit LA, i) add LA
        /// 3) a) commit LD1, b) navigate LD2 (already staged), c) add LD2, d) write D22
        /// 
        /// The basic rule for this abstraction at the tokenmapper level would be if there's a tree loop staging and you navigate
        /// the tree until the target loop and then add the target loop at this point, at the same time you should:
        /// 
        /// a) commit the loops that are skipped - i.e. ignored
        /// b) commit the tree of loops that are staged 
        /// 
        /// As you can see commiting the loops when they are only navigated and then re-created you avoid the weird feeling like the
        /// data inserted in __torderdetail is being output in the wrong order (e.g. missing loops)
        /// 
        /// The reason to have implemented this inside the plugin instead of inside the tokenmapper is because as for today there's a 
        /// penalty with how the tc_order_count is handled for the skipped loops.
        /// </remarks>
        /// <seealso cref="Obdalia.Pub.Map.TokenMapper.commitLoop"/>
        public void AddLoop(int LoopId)
        {

            // An unknown LoopId is ignored without any error.
            ILoopTableEntry thisLoop = _tokenMapper.FindLoop(LoopId);
            if (thisLoop != null)
            {
                //This is needed to know what parent loops were created in order to skip commits (otherwise
                //empty loops will be added in the target
                Dictionary<int, int> loopCounts = new Dictionary<int, int>();
                foreach (ILoopTableEntry loop in _tokenMapper.Loops)
                {
                    loopCounts.Add(loop.Id, _tokenMapper.GetLoopTotalCount(loop.Id));
                }

                // First throws when no entry exists for LoopId. Entries are built only from the
                // loops known at construction time.
                LoopManagerEntry thisManagerLoop =
                    _loopEntries.Where(loops => loops.LoopId == LoopId).First();

                // The loop already exists because a child created it. So the creation is not
                // repeated; the owning child instead remembers this loop for a later commit and
                // re-add.
                if (thisManagerLoop.SkipCreation) //Creation was inferred by another loop and was skipped
                {
                    thisManagerLoop.SkipCreation = false;

                    // Only the first entry that lists this loop is linked. If no entry lists it,
                    // the method does not return here and adds nothing further.
                    LoopManagerEntry linkLoop =
                        _loopEntries.Where(loops => loops.InferredLoops.Contains(LoopId)).FirstOrDefault();

                    if (linkLoop != null)
                    {
                        linkLoop.InferredCreationLoop = thisManagerLoop.LoopId;
                        return;
                    }
                }
                else
                {
                    // A parent recorded at line 122 was later requested directly. It is committed
                    // and re-added first, so its next group opens before this child is recreated
                    // under it.
                    if (thisManagerLoop.InferredCreationLoop != null && thisManagerLoop.InferredLoops.Any())
                    {
                        ILoopTableEntry revertLoop = _tokenMapper.FindLoop(thisManagerLoop.InferredCreationLoop.Value);
                        _tokenMapper.CommitLoop(revertLoop.Id);
                        _tokenMapper.AddLoop(revertLoop.Id, false, false);

                        // Drops every inferred id up to and including the one that was recreated,
                        // counting from the front. Example: with InferredLoops [7,4,2] and
                        // InferredCreationLoop 4, IndexOf gives 1, so two items go and [2] stays.
                        for (int idx = thisManagerLoop.InferredLoops.IndexOf(thisManagerLoop.InferredCreationLoop.Value); idx >= 0; idx--)
                        {
                            thisManagerLoop.InferredLoops.RemoveAt(0);
                        }
                        thisManagerLoop.InferredCreationLoop = null;
                    }


                    // A loop that already holds data is closed first, so that the values written
                    // next land in a new group instead of being merged into the old one.
                    if (!_tokenMapper.IsLoopEmpty(thisLoop.Id))
                    {
                        _tokenMapper.CommitLoop(thisLoop.Id);
                    }

                    _tokenMapper.AddLoop(LoopId, false, false);

                    /*
                    * Now: If there were not values existing for the parent loop,
                    * the loop was skipped. Check that by looking up in the loop tree until the Id reached its value (no parent)
                    * and if the loop actually got created (its counter was incremented) we need to close it
                    */

                    List<int> LoopInferred = new List<int>();

                    while (thisLoop.ParentTable != null)
                    {
                        thisLoop = thisLoop.ParentTable;
                        // A parent whose total count grew during the AddLoop call above was
                        // created as a side effect of adding the child. The snapshot taken before
                        // the call is what makes this comparison possible.
                        if (_tokenMapper.GetLoopTotalCount(thisLoop.Id) > loopCounts[thisLoop.Id])
                        {
                            LoopInferred.Add(thisLoop.Id);

                            LoopManagerEntry currentLoop =
                                    _loopEntries.Where(loops => loops.LoopId == thisLoop.Id).First();

                            // Marks the implicit parent so that its next explicit AddLoop does not
                            // commit and recreate it, which would leave an empty group in the
                            // output.
                            currentLoop.SkipCreation = true;
                        }
                    }
                    // Walks from the outermost parent inwards, and each id is inserted at the
                    // front. The list therefore ends up innermost first, ahead of any ids kept
                    // from earlier calls.
                    for (int idx = LoopInferred.Count - 1; idx >= 0; idx--)
                    {
                        if (thisManagerLoop.InferredLoops.Any())
                        {
                            thisManagerLoop.InferredLoops.Insert(0, LoopInferred[idx]);
                        }
                        else
                        {
                            thisManagerLoop.InferredLoops.Add(LoopInferred[idx]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Check that the value loop is at the same level or at a higher level than the target loop
        /// </summary>
        /// <param name="ValueLoopId"></param>
        /// <param name="LoopId"></param>
        /// <returns></returns>
        public bool CheckLoopLevel(int ValueLoopId, int LoopId)
        {
            // A loop always counts as matching its own level, with no lookup.
            if (ValueLoopId == LoopId)
            {
                return true;
            }

            ILoopTableEntry ValueLoop = _tokenMapper.FindLoop(ValueLoopId);
            ILoopTableEntry TargetLoop = _tokenMapper.FindLoop(LoopId);
            if (ValueLoop != null && TargetLoop != null)
            {
                // Path prefixing treats a value loop that is an ancestor of the target, or the
                // target itself, as valid. This relies on the Path values being prefix-based.
                if (TargetLoop.Path.StartsWith(ValueLoop.Path))
                {
                    return true;
                }
                else if (ValueLoop.Path.StartsWith(TargetLoop.Path))
                {
                    LoopManagerEntry currentLoop =
                        _loopEntries.Where(loops => loops.LoopId == ValueLoop.Id).First();

                    return currentLoop.InferredLoops.Contains(TargetLoop.Id);
                }
            }
            // Unknown ids, or loops on separate branches, are rejected.
            return false;
        }
    }

    public class ImportStatus
    {
        public int Success = 0;
        public int Failed = 0;
        public int Updated = 0;
        public int UpdateFailed = 0;
    }
}
