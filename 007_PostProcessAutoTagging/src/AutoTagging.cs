/*
 * Evaluates each stored tagging rule against one archived message and records the rule's tag for
 * chosen mailboxes when it matches. ProcessMessage reads the rule list from GetConditions. It
 * tests each item against the subject, the text body from GetTextBody or the sender. On a match it
 * resolves the tag id through GetTagId and writes the links with AddDocTag. Rules and tags are
 * cached in static fields shared by every instance, each guarded by its own lock, while the
 * database helper is created lazily per instance. An exception escaping these steps is caught once
 * at the end of ProcessMessage and reported as FAILED.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PAMPostProcessAssembly;
using ScriptAPI;
using PostProcessAutoTagging.Classes;
using System.Text.RegularExpressions;

namespace PostProcessAutoTagging
{
    /// <summary>
    /// Post-process plug-in that tags archived messages when a stored rule matches; a failure in
    /// any step makes the whole message report FAILED.
    /// </summary>
    public class AutoTagging : ExchangePAMPostProcessBase
    {
        #region member

        /// <summary>
        /// Guards the lazy load of _conditions so that concurrent messages share a single database
        /// read.
        /// </summary>
        private static object _lockConditions = new object();
        /// <summary>
        /// Rule cache shared by all instances; it is only assigned while null, so the first loaded
        /// list is reused afterwards, even an empty one returned by a failed read.
        /// </summary>
        private static List<Condition> _conditions = null;

        private static object _lockTags = new object();
        /// <summary>
        /// Tag cache shared by all instances; it is reloaded only when a looked-up name is missing,
        /// so the list read for the first mailbox seen also serves later mailboxes.
        /// </summary>
        private static List<MsgTagCount> _dbtags = null;

        #endregion

        #region init

        private DBAutoTagging _db = null;
        /// <summary>
        /// Created on first access from the per-program settings selected by _programID, then
        /// reused for the life of this instance.
        /// </summary>
        private DBAutoTagging DB
        {
            get
            {
                if (_db == null)
                {
                    _db = new DBAutoTagging(_config.DebugPlugin[_programID], _config.dbType[_programID],
                                             _config.connString[_programID], _config.schema[_programID], _pluginId);
                }
                return _db;
            }
        }
        #endregion

        protected override ProcessResult ProcessMessage(SMessageInfo ppMsg, PostProcessDocument ppDoc)
        {
            try
            {
                TraceDebugInfo("ProcessMessage" , string.Format("Processing document: {0} {1}", ppDoc.DocSeqId, ppDoc.DocGuid));

                // Rules run in the order the database returns them, and every matching rule adds
                // its own tag; one match does not stop the later rules.
                foreach (Condition cond in GetConditions())
                {
                    TraceDebugInfo("ProcessMessage", string.Format("Checking condition: {0} >> tag >> {1}", cond.Id, cond.Tag));

                    // Ends up holding the result of the last item evaluated, so a rule with no
                    // items stays false and adds no tag.
                    bool conditionItemSatisfied = false;

                    foreach (ConditionItem item in cond.ConditionItems)
                    {
                        TraceDebugInfo("ProcessMessage", string.Format("Checking Property: {0} {1} {2}", item.Property, item.Op, item.Value));

                        bool isValid = false;

                        // An item whose property is not handled throws, which ends all remaining
                        // rules for this message and returns FAILED.
                        switch (item.Property)
                        {
                            case MailProperty.SUBJECT:
                                isValid = item.IsValid(ppMsg.Subject);
                                break;

                            case MailProperty.BODY:
                                isValid = item.IsValid(GetTextBody(ppMsg));
                                break;

                            case MailProperty.SENDER:
                                isValid = item.IsValid(ppMsg.DisplayFrom);
                                break;

                            default:
                                throw new NotImplementedException("Unknown property: " + item.Property);
                        }

                        TraceDebugInfo("ProcessMessage", string.Format("condition item valid: {0}",isValid));
                        conditionItemSatisfied = isValid;

                        //if "and" condition: check if condition is false then we don't have to check the rest of the conditions
                        if (cond.AndConditions == true && conditionItemSatisfied == false)
                        {
                            break;
                        }

                        //if "Or" condition: check if condition is true then we don't have to check the rest of the conditions
                        if (cond.AndConditions == false && conditionItemSatisfied == true)
                        {
                            break;
                        }
                    }

                    TraceDebugInfo("ProcessMessage", string.Format("valid: {0}", conditionItemSatisfied));

                    //condition is satisfied, add tag
                    if (conditionItemSatisfied)
                    {
                        // The owner goes in first, then the extra mailboxes, skipping duplicates:
                        // owner 5 with extra users 5, 7, 7 gives 5, 7.
                        List<int> users = new List<int>();
                        
                        if(cond.AddTagToOwner) users.Add(ppDoc.MBXID);
                        if (cond.AddTagToAdditionalUsers != null)
                        {
                            foreach (int mbxid in cond.AddTagToAdditionalUsers)
                            {
                                if (!users.Contains(mbxid))
                                {
                                    users.Add(mbxid);
                                }
                            }
                        }

                        // GetTagId runs even when users is empty, so a missing tag can be created
                        // although AddDocTag then writes nothing.
                        DB.AddDocTag(GetTagId(ppDoc.MBXID, cond.Tag), users, ppDoc.DocSeqId);
                    }
                }

                return ProcessResult.OK;
            }
            catch(Exception ex)
            {
                TraceError("ProcessMessage", ex);
                return ProcessResult.FAILED;
            }
        }

        /// <summary>
        /// Prefers the plain-text body and falls back to HTML with its tags removed only when that
        /// text is null or empty. If the stripping throws, the error is traced and the value
        /// reached so far is returned.
        /// </summary>
        private string GetTextBody(SMessageInfo ppMsg)
        {
            string retVal = ppMsg.TEXT;

            try
            {
                if (string.IsNullOrEmpty(retVal) && !string.IsNullOrEmpty(ppMsg.HTML))
                {
                    // Removes anything between angle brackets, so "<p>Hi&nbsp;there</p>" becomes
                    // "Hi there"; other entities stay encoded.
                    Regex regex = new Regex("<[^>]*>");

                    retVal = regex.Replace(ppMsg.HTML, string.Empty);

                    retVal = retVal.Replace("&nbsp;", " ");
                }
            }
            catch(Exception ex)
            {
                TraceError("GetTextBody", ex);
            }
            return retVal;
        }

        /// <summary>
        /// Returns the shared cached rule list, loading it from the database on the first call
        /// while holding _lockConditions.
        /// </summary>
        private List<Condition> GetConditions()
        {
            lock (_lockConditions)
            {
                if (_conditions == null)
                {
                    _conditions = DB.GetConditions();
                }
                return _conditions;
            }
        }

        /// <summary>
        /// Maps a tag name to its id with a case-insensitive search, so "invoice" finds a stored
        /// "Invoice". A missing name is created as a global tag, and the cache is reloaded before
        /// the second lookup. The whole call holds _lockTags, so a concurrent message waits and
        /// then sees the reloaded list.
        /// </summary>
        private int GetTagId(int mbxid, string tagname)
        {
            lock(_lockTags)
            {
                if (_dbtags == null)
                {
                    _dbtags = DB.GetMsgTags(mbxid);
                }

                if (_dbtags.Find(t => string.Compare(t.Name, tagname, StringComparison.InvariantCultureIgnoreCase) == 0) == null)
                {
                    //create tag
                    DB.CreateGlobalTag(tagname);
                    //refresh list
                    _dbtags = DB.GetMsgTags(mbxid);
                }

                return _dbtags.Find(t => string.Compare(t.Name, tagname, StringComparison.InvariantCultureIgnoreCase) == 0).Id;
            }
        }

        /// <summary>
        /// Writes only when the debug flag for this program is set, prefixing the line with the
        /// plug-in id and method name.
        /// </summary>
        private void TraceDebugInfo(string method, string txt)
        {
            if (_config.DebugPlugin[_programID])
                System.Diagnostics.Trace.WriteLine(string.Format("PostProcessAutoTagging >> [{0}] >> {1} >> {2}", _pluginId, method, txt));
        }

    }
}
