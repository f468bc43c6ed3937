/*
 * Writes classification results onto SharePoint list items through the client object model, and
 * makes sure the four hidden note columns LSTag1 to LSTag4 that hold them exist. GetTagString
 * merges several pattern-set XML strings into one "<ps>" document. GetSPTag then swaps its angle
 * brackets for '*' and ';' before SetTaxonomyField stores it, along with the profile checksum and
 * a tick timestamp wrapped the same way; GetTagsFromSP and GeDDTag read such values back.
 * CheckAndCreateIfSysazoColumnNotExistinWeb creates the columns on a web, and
 * CheckAndAddIfSysazoColumnsNotExistInList then attaches them to a list from the root web, so
 * those two must run in that order. Most failures are caught and become false, empty strings,
 * error text or a line in a log file beside the assembly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Microsoft.SharePoint.Client;
using DDEngine;
using Microsoft.SharePoint.Client.Search.Query;
using System.Security;
using XMLManager;
using System.Xml.Serialization;
namespace OneDriveClassifier
{
    /// <summary>
    /// TagObject creates and disposes a separate instance on every call, so instance state does not
    /// carry across tagging calls.
    /// </summary>
    public class Tagging : IDisposable
    {
        /// <summary>
        /// Set by Dispose(bool) so that a second Dispose call does not dispose the component again.
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// Only Dispose(bool) uses this field.
        /// </summary>
        private Component component = new Component();
        /// <summary>
        /// Reads a "ps" pattern set. XmlSerializer(Type, XmlRootAttribute) builds a new assembly on
        /// every call and never unloads it, so this reader is made once and shared.
        /// </summary>
        internal static readonly XmlSerializer PatternSetSerializer = new XmlSerializer(typeof(PatternSPDDCSet), new XmlRootAttribute { ElementName = "ps", IsNullable = true });
        /// <summary>
        /// Loads the item, reads the previous LSTag2 and LSTag3 values, then writes all four tag
        /// columns in one request: LSTag1 holds the tags and LSTag4 the compliance text (both in
        /// '*'/';' form), LSTag2 holds "*checksum;" and LSTag3 holds "*ticks;". The online path
        /// uses SystemUpdate, which leaves Modified and Editor as they were. The other path sets
        /// those two fields explicitly and calls Update. Any exception, including a null TagValue
        /// or TagCompliance reaching GetSPTag, is logged with the file name and returns false.
        /// </summary>
        public bool SetTaxonomyField(bool bisOnline, ClientContext context, ListItem listItem, List list, string strfileName, string TagValue, string strProfileCheckSum, Web web, ModifyDetails objModifyDetails, bool IsReClass, string TagCompliance)
        {
            try
            {
                string strCurrentTime = string.Empty;
                string strOldValue = string.Empty;
                string strLastModifyTime = string.Empty;
                // 180000 ms is three minutes. The setting stays on the caller's context, so later
                // ExecuteQuery calls made elsewhere with it also use it.
                context.RequestTimeout = 180000;

                context.Load(listItem);
                context.ExecuteQuery();

                // The stored time comes from objModifyDetails rather than the clock. Its Ticks,
                // which count 100-nanosecond units since 0001-01-01, are written as a plain
                // decimal string.
                DateTime dtCurrentTime = objModifyDetails.ByTime;

                long lCurrentTime = 0;
                strCurrentTime = dtCurrentTime.Ticks.ToString();


                string strtagString = GetSPTag(TagValue);
                string strtagCompliance = GetSPTag(TagCompliance);

                string LibTitle = list.Title;
                try
                {
                    // The indexer throws when the column was not returned, and ToString throws
                    // when its value is null. The surrounding catch turns both cases into an empty
                    // string.
                    if (!string.IsNullOrEmpty(listItem["LSTag2"].ToString()))
                    {
                        strOldValue = listItem["LSTag2"].ToString();
                        // A stored value of "*12345;" yields "12345". A value without '*' yields
                        // an empty string.
                        strOldValue = GetTagsFromSP(strOldValue);
                    }
                    else
                    {
                        strOldValue = string.Empty;
                    }
                }
                catch
                {
                    strOldValue = string.Empty;
                }

                try
                {
                    if (!string.IsNullOrEmpty(listItem["LSTag3"].ToString()))
                    {
                        strLastModifyTime = listItem["LSTag3"].ToString();
                        strLastModifyTime = GetTagsFromSP(strLastModifyTime);
                        try
                        {
                            // The value is parsed through double and then cast. Any text that is
                            // not numeric falls back to 0 through the catch.
                            lCurrentTime = (long)Convert.ToDouble(strLastModifyTime);
                        }
                        catch (Exception ex)
                        {
                            lCurrentTime = 0;
                        }
                    }
                    else
                    {
                        strLastModifyTime = string.Empty;
                    }
                }
                catch
                {
                    strLastModifyTime = string.Empty;
                }
                if (bisOnline)
                {
                    listItem["LSTag1"] = strtagString;
                    // For example, checksum "12345" is stored as "*12345;", which is the shape
                    // GetTagsFromSP expects when it reads the value back.
                    listItem["LSTag2"] = "*" + strProfileCheckSum + ";";
                    listItem["LSTag3"] = "*" + strCurrentTime + ";";
                    listItem["LSTag4"] = strtagCompliance;
                    // The update only reaches the server with the ExecuteQuery that follows.
                    // Without it the values stay queued on the context.
                    listItem.SystemUpdate();
                    context.ExecuteQuery();
                }
                else
                {
                    // These values come from objModifyDetails, so the item shows the recorded
                    // change time and user instead of this run's account and time.
                    listItem["Modified"] = objModifyDetails.ByTime;
                    listItem["Editor"] = objModifyDetails.ByName;
                    listItem["LSTag1"] = strtagString;
                    listItem["LSTag2"] = "*" + strProfileCheckSum + ";";
                    listItem["LSTag3"] = "*" + strCurrentTime + ";";
                    listItem["LSTag4"] = strtagCompliance;

                    listItem.Update();
                    context.ExecuteQuery();
                }
                GC.Collect();
                return true;
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the stack trace. The caller sees nothing but the
                // false result.
                WriteErrorLog("Error in SetTaxonomy Field on List : " + strfileName + ". Error: " + ex.Message);
                GC.Collect();
                return false;
            }



        }
        /// <summary>
        /// Convert.ToInt64 returns 0 for null, and throws FormatException for non-numeric text and
        /// OverflowException outside the long range.
        /// </summary>
        public long convertStringToLong(string str)
        {
            return Convert.ToInt64(str);
        }
        /// <summary>
        /// Appends one line to Logs\SPLogs_.txt in the folder of the executing assembly, and
        /// creates the Logs folder on first use. The timestamp uses local time in the current
        /// culture's format. Every failure, such as a folder that cannot be written, is swallowed
        /// so that logging never throws into the caller.
        /// </summary>
        public void WriteErrorLog(string Error)
        {
            try
            {
                string strCurDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                strCurDir = strCurDir.TrimEnd(new char[] { '\\' }) + "\\Logs";
                if (!Directory.Exists(strCurDir))
                {
                    Directory.CreateDirectory(strCurDir);
                }
                strCurDir = strCurDir + "\\SPLogs_.txt";
                System.IO.File.AppendAllText(strCurDir, DateTime.Now.ToString() + "   " + Error + Environment.NewLine);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Returns "Success" or text beginning with "Failed", and never throws. Only HTTP 429, HTTP
        /// 503 and a WebException whose message contains the timeout text are retried, and the wait
        /// doubles after each one. With retryCount 5 and delay 30000, the waits are 30, 60, 120,
        /// 240 and 480 seconds, 930 seconds in all, before "Iteration count max reached". The wait
        /// after the last attempt happens before that result is returned.
        /// </summary>
        public string ExecuteQueryWithIncrementalRetry(ClientContext context, int retryCount, int delay, string FunctionName)
        {
            try
            {
                int retryAttempts = 0;
                int backoffInterval = delay;
                // A zero or negative count or delay returns immediately, without sending any
                // request.
                if (retryCount <= 0)
                    return "Failed: Provide a retry count greater than zero.";
                if (delay <= 0)
                    return "Failed: Provide a delay greater than zero.";

                // Do while retry attempt is less than retry count
                while (retryAttempts < retryCount)
                {
                    try
                    {
                        context.ExecuteQuery();
                        return "Success";
                    }
                    catch (WebException wexp)
                    {
                        // Response is null when no HTTP reply arrived, for example on DNS or
                        // connection failures. Those cases fall through to the message check.
                        var response = wexp.Response as HttpWebResponse;
                        if (response != null &&
                            (response.StatusCode == (HttpStatusCode)429 || response.StatusCode == HttpStatusCode.ServiceUnavailable))
                        {
                            Thread.Sleep(backoffInterval);
                            retryAttempts++;
                            backoffInterval = backoffInterval * 2;
                        }
                        else if (wexp.Message.Contains("The operation has timed out"))
                        {
                            Thread.Sleep(backoffInterval);
                            retryAttempts++;
                            backoffInterval = backoffInterval * 2;
                        }
                        else
                        {
                            // Any other WebException, such as 401 or 404, fails at once without
                            // retrying.
                            return "Failed:" + wexp.Message;
                        }
                    }
                }
                return "Failed: Iteration count max reached.";
            }
            catch (Exception exOuter)
            {
                // Exceptions that are not WebExceptions, such as a ServerException raised by
                // SharePoint, skip the inner catch and end up here without any retry.
                return "Failed: Outer Exception, " + exOuter.Message;
            }
        }

        /// <summary>
        /// Returns the text between the first '*' and the next ';'. Only the first wrapped value is
        /// taken: "*abc;*def;" gives "abc". When no ';' follows, everything after the '*' is
        /// returned. Empty input, null input or input without '*' gives an empty string.
        /// </summary>
        public string GetTagsFromSP(string oldValue)
        {
            string strValue = string.Empty;
            try
            {
                int n = 0;
                int n1 = 0;
                if (!string.IsNullOrEmpty(oldValue))
                {
                    n = oldValue.IndexOf("*");
                    if (n >= 0)
                    {
                        strValue = oldValue.Substring(n + 1);
                        n1 = strValue.IndexOf(";");
                        if (n1 >= 0)
                        {
                            strValue = strValue.Substring(0, n1);
                        }
                    }
                }

            }
            catch (Exception ex)
            {

            }
            return strValue;
        }

        /// <summary>
        /// Loads the list, the item and the item's file in three retried round trips. It then
        /// returns the text of the "SysazoSPDDC" column when the file name matches exactly, and an
        /// empty string otherwise. Nothing here is caught, so an absent file or a null column value
        /// throws to the caller.
        /// </summary>
        public string GetTaxonomyField(ClientContext context, ListItem listItem, List list, string strfileName, string TagValue)
        {
            string strMulti = string.Empty;

            context.Load(list);
            ExecuteQueryWithIncrementalRetry(context, 5, 30000, "GetTaxonomyField1");
            context.Load(listItem);
            ExecuteQueryWithIncrementalRetry(context, 5, 30000, "GetTaxonomyField2");
            context.Load(listItem.File);
            ExecuteQueryWithIncrementalRetry(context, 5, 30000, "GetTaxonomyField3");
            string strtagString = GetSPTag(TagValue);
            // This is an ordinal, case-sensitive comparison against the file name without its
            // folder path.
            if (listItem.File.Name == strfileName)
            {
                strMulti = listItem["SysazoSPDDC"].ToString();
            }
            context.Load(listItem);
            ExecuteQueryWithIncrementalRetry(context, 5, 30000, "GetTaxonomyField4");
            return strMulti;
        }

        /// <summary>
        /// Scans the list's columns, matching each of the four tag names against the internal,
        /// static or display name, and returns true as soon as all four are seen. Each missing
        /// column is fetched from the web with RootWebID and added to the list in a separate
        /// request. The first failure sets ErrorString and returns false, and columns added before
        /// it stay on the list. Any failure outside those blocks sets ErrorString to the bare
        /// message.
        /// </summary>
        public bool CheckAndAddIfSysazoColumnsNotExistInList(ClientContext context, Web web, List list, ref string ErrorString, Guid RootWebID)
        {
            try
            {
                context.RequestTimeout = 180000;
                context.Load(web);
                context.Load(web.Fields);
                context.Load(list);
                context.Load(list.Fields);
                context.ExecuteQuery();
                bool bFoundTag1 = false;
                bool bFoundTag2 = false;
                bool bFoundTag3 = false;
                bool bFoundTag4 = false;
                string[] sTagFiledNames = new string[] { "LSTag1", "LSTag2", "LSTag3", "LSTag4" };

                FieldCollection fields = list.Fields;
                // One field can match more than one name test. The early return inside the loop
                // skips scanning the rest once all four flags are set.
                foreach (Field field in fields)
                {
                    var InternalName = field.InternalName;
                    var StaticName = field.StaticName;
                    var Title = field.Title;

                    if (InternalName == sTagFiledNames[0] || StaticName == sTagFiledNames[0] || Title == sTagFiledNames[0])
                    {
                        bFoundTag1 = true;
                    }
                    if (InternalName == sTagFiledNames[1] || StaticName == sTagFiledNames[1] || Title == sTagFiledNames[1])
                    {
                        bFoundTag2 = true;
                    }
                    if (InternalName == sTagFiledNames[2] || StaticName == sTagFiledNames[2] || Title == sTagFiledNames[2])
                    {
                        bFoundTag3 = true;
                    }
                    if (InternalName == sTagFiledNames[3] || StaticName == sTagFiledNames[3] || Title == sTagFiledNames[3])
                    {
                        bFoundTag4 = true;
                    }
                    if (bFoundTag1 && bFoundTag2 && bFoundTag3 && bFoundTag4)
                    {
                        GC.Collect();
                        return true;
                    }
                }
                if (bFoundTag1 == false)
                {
                    try
                    {
                        // The root web is reopened for each missing column. Each block stands
                        // alone, so a list missing only LSTag3 runs only that block.
                        Web oWeb = context.Site.OpenWebById(RootWebID);
                        context.Load(oWeb);
                        context.ExecuteQuery();

                        context.Load(oWeb.Fields);
                        context.ExecuteQuery();
                        var wfields = oWeb.Fields;
                        context.Load(wfields);
                        context.ExecuteQuery();
                        // GetByInternalNameOrTitle needs the column to exist on the root web
                        // already, so CheckAndCreateIfSysazoColumnNotExistinWeb has to run first
                        // on that web.
                        var field1 = wfields.GetByInternalNameOrTitle(sTagFiledNames[0]);
                        context.Load(field1);
                        context.ExecuteQuery();

                        // This adds the existing site column to the list rather than creating a
                        // new definition, so the list column keeps the root web's field ID.
                        list.Fields.Add(field1);
                        list.Update();
                        context.Load(list);
                        context.ExecuteQuery();
                    }
                    catch (Exception ex)
                    {
                        ErrorString = "Failed to Add column " + sTagFiledNames[0] + " Exception: " + ex.Message;
                        GC.Collect();
                        return false;
                    }
                }
                if (bFoundTag2 == false)
                {
                    try
                    {
                        Web oWeb = context.Site.OpenWebById(RootWebID);
                        context.Load(oWeb);
                        context.ExecuteQuery();

                        context.Load(oWeb.Fields);
                        context.ExecuteQuery();
                        var wfields = oWeb.Fields;
                        context.Load(wfields);
                        context.ExecuteQuery();
                        var field2 = wfields.GetByInternalNameOrTitle(sTagFiledNames[1]);
                        context.Load(field2);
                        context.ExecuteQuery();

                        list.Fields.Add(field2);
                        list.Update();
                        context.Load(list);
                        context.ExecuteQuery();
                    }
                    catch (Exception ex)
                    {
                        ErrorString = "Failed to Add column " + sTagFiledNames[1] + " Exception: " + ex.Message;
                        GC.Collect();
                        return false;
                    }
                }
                if (bFoundTag3 == false)
                {
                    try
                    {
                        Web oWeb = context.Site.OpenWebById(RootWebID);
                        context.Load(oWeb);
                        context.ExecuteQuery();

                        context.Load(oWeb.Fields);
                        context.ExecuteQuery();
                        var wfields = oWeb.Fields;
                        context.Load(wfields);
                        context.ExecuteQuery();
                        var field3 = wfields.GetByInternalNameOrTitle(sTagFiledNames[2]);
                        context.Load(field3);
                        context.ExecuteQuery();

                        list.Fields.Add(field3);
                        list.Update();
                        context.Load(list);
                        context.ExecuteQuery();
                    }
                    catch (Exception ex)
                    {
                        ErrorString = "Failed to Add column " + sTagFiledNames[2] + " Exception: " + ex.Message;
                        GC.Collect();
                        return false;
                    }
                }
                if (bFoundTag4 == false)
                {
                    try
                    {
                        Web oWeb = context.Site.OpenWebById(RootWebID);
                        context.Load(oWeb);
                        context.ExecuteQuery();

                        context.Load(oWeb.Fields);
                        context.ExecuteQuery();
                        var wfields = oWeb.Fields;
                        context.Load(wfields);
                        context.ExecuteQuery();
                        var field4 = wfields.GetByInternalNameOrTitle(sTagFiledNames[3]);
                        context.Load(field4);
                        context.ExecuteQuery();

                        list.Fields.Add(field4);
                        list.Update();
                        context.Load(list);
                        context.ExecuteQuery();
                    }
                    catch (Exception ex)
                    {
                        ErrorString = "Failed to Add column " + sTagFiledNames[3] + " Exception: " + ex.Message;
                        GC.Collect();
                        return false;
                    }
                }
                GC.Collect();
                return true;
            }
            catch (Exception ex)
            {
                ErrorString = ex.Message;
                GC.Collect();
                return false;
            }


        }

        /// <summary>
        /// Creates any of LSTag1 to LSTag4 that the web lacks, matching existing columns by
        /// internal, static or display name as the list check does. Each new column gets a fresh
        /// GUID and is added to the default view and to all content types. The first failure stores
        /// the full exception text in ErrorString and returns false, and columns created before it
        /// stay on the web. Returns true when all four exist or were created.
        /// </summary>
        public bool CheckAndCreateIfSysazoColumnNotExistinWeb(ClientContext context, Web web, ref string ErrorString)
        {
            try
            {
                bool bFoundTag4 = false;

                string[] sTagFiledNames = new string[] { "LSTag1", "LSTag2", "LSTag3", "LSTag4" };
                bool bFoundTag1 = false;
                bool bFoundTag2 = false;
                bool bFoundTag3 = false;
                context.RequestTimeout = 180000;
                context.Load(web);

                context.Load(web.Fields);
                context.ExecuteQuery();

                FieldCollection fields = web.Fields;
                foreach (Field field in fields)
                {
                    var InternalName = field.InternalName;
                    var StaticName = field.StaticName;
                    var Title = field.Title;

                    if (InternalName == sTagFiledNames[0] || StaticName == sTagFiledNames[0] || Title == sTagFiledNames[0])
                    {
                        bFoundTag1 = true;
                    }
                    if (InternalName == sTagFiledNames[1] || StaticName == sTagFiledNames[1] || Title == sTagFiledNames[1])
                    {
                        bFoundTag2 = true;
                    }
                    if (InternalName == sTagFiledNames[2] || StaticName == sTagFiledNames[2] || Title == sTagFiledNames[2])
                    {
                        bFoundTag3 = true;
                    }
                    if (InternalName == sTagFiledNames[3] || StaticName == sTagFiledNames[3] || Title == sTagFiledNames[3])
                    {
                        bFoundTag4 = true;
                    }
                    if (bFoundTag1 && bFoundTag2 && bFoundTag3 && bFoundTag4)
                    {
                        GC.Collect();
                        return true;
                    }
                }
                if (bFoundTag1 == false)
                {
                    try
                    {
                        Guid lstCOLID = Guid.NewGuid();
                        // The column is a hidden, unsortable, six-line rich-text note, so it holds
                        // long tag strings without showing in forms. Because
                        // AddFieldInternalNameHint is set, Name becomes the internal name that the
                        // SetTaxonomyField indexers use.
                        var schema = "<Field ID='{" + lstCOLID.ToString() + "}' Type='Note' Name='LSTag1' StaticName='LSTag1' DisplayName='LSTag1' NumLines='6' RichText='TRUE' RichTextMode='FullHtml' IsolateStyles='TRUE' Sortable='FALSE' Hidden='TRUE' />";
                        web.Fields.AddFieldAsXml(schema, true, AddFieldOptions.AddToAllContentTypes | AddFieldOptions.AddFieldInternalNameHint);
                        context.RequestTimeout = 180000;
                        context.ExecuteQuery();
                    }
                    catch (Exception ex)
                    {
                        ErrorString = "Failed to create column " + sTagFiledNames[0] + ". Error: " + ex.ToString();
                        GC.Collect();
                        return false;
                    }
                }
                if (bFoundTag2 == false)
                {

                    try
                    {
                        Guid lstCOLID = Guid.NewGuid();
                        var schema = "<Field ID='{" + lstCOLID.ToString() + "}' Type='Note' Name='LSTag2' StaticName='LSTag2' DisplayName='LSTag2' NumLines='6' RichText='TRUE' RichTextMode='FullHtml' IsolateStyles='TRUE' Sortable='FALSE' Hidden='TRUE' />";
                        web.Fields.AddFieldAsXml(schema, true, AddFieldOptions.AddToAllContentTypes | AddFieldOptions.AddFieldInternalNameHint);
                        context.RequestTimeout = 180000;
                        context.ExecuteQuery();
                    }
                    catch (Exception ex)
                    {
                        ErrorString = "Failed to create column " + sTagFiledNames[1] + ex.ToString();
                        GC.Collect();
                        return false;
                    }
                }
                if (bFoundTag3 == false)
                {
                    try
                    {
                        Guid lstCOLID = Guid.NewGuid();
                        var schema = "<Field ID='{" + lstCOLID.ToString() + "}' Type='Note' Name='LSTag3' StaticName='LSTag3' DisplayName='LSTag3' NumLines='6' RichText='TRUE' RichTextMode='FullHtml' IsolateStyles='TRUE' Sortable='FALSE' Hidden='TRUE' />";
                        web.Fields.AddFieldAsXml(schema, true, AddFieldOptions.AddToAllContentTypes | AddFieldOptions.AddFieldInternalNameHint);
                        context.RequestTimeout = 180000;
                        context.ExecuteQuery();
                    }
                    catch (Exception ex)
                    {
                        ErrorString = "Failed to create column " + sTagFiledNames[2] + ex.ToString();
                        GC.Collect();
                        return false;
                    }
                }
                if (bFoundTag4 == false)
                {
                    try
                    {
                        Guid lstCOLID = Guid.NewGuid();
                        var schema = "<Field ID='{" + lstCOLID.ToString() + "}' Type='Note' Name='LSTag4' StaticName='LSTag4' DisplayName='LSTag4' NumLines='6' RichText='TRUE' RichTextMode='FullHtml' IsolateStyles='TRUE' Sortable='FALSE' Hidden='TRUE' />";
                        web.Fields.AddFieldAsXml(schema, true, AddFieldOptions.AddToAllContentTypes | AddFieldOptions.AddFieldInternalNameHint);
                        context.RequestTimeout = 180000;
                        context.ExecuteQuery();
                    }
                    catch (Exception ex)
                    {
                        ErrorString = "Failed to create column " + sTagFiledNames[3] + ex.ToString();
                        GC.Collect();
                        return false;
                    }
                }
                GC.Collect();
                return true;
            }

            catch (Exception ex)
            {
                ErrorString = ex.Message;
                GC.Collect();
                return false;
            }
        }

        /// <summary>
        /// Checks in a single round trip by filtering on InternalName only. Unlike the two column
        /// checks above, it does not match static or display names.
        /// </summary>
        private bool ContainsField(string fieldName, List list)
        {
            ClientRuntimeContext ctx = list.Context;
            IEnumerable<Field> existingFields = ctx.LoadQuery(list.Fields.Where(f => f.InternalName == fieldName));

            ctx.ExecuteQuery();

            return existingFields.Any();
        }

        /// <summary>
        /// Joins the strings in list order with no separator, so an empty list gives an empty
        /// string. A null list throws.
        /// </summary>
        public string GetComplianceTag(List<string> listTagString)
        {
            string strfinalTags = string.Empty;
            foreach (string tag in listTagString)
            {
                strfinalTags = strfinalTags + tag;
            }
            return strfinalTags;
        }
        /// <summary>
        /// A one-element list is returned as it is, without parsing, even when that element is null
        /// or empty. Longer lists are parsed as "ps" pattern sets and merged by pattern name into
        /// one serialized set, and names that are empty are dropped. Any parse error returns an
        /// empty string, because the result is only assigned after the loop finishes. A null or
        /// empty list also gives an empty string.
        /// </summary>
        public string GetTagString(List<string> listTagString, bool bForDB = false)
        {
            string strfinalTags = string.Empty;
            Dictionary<string, PatternElement> mapPatternCollection = new Dictionary<string, PatternElement>();
            try
            {
                if (listTagString != null)
                {
                    if (listTagString.Count == 1)
                    {
                        strfinalTags = listTagString[0];
                        return strfinalTags;
                    }
                    else
                    {
                        foreach (string tag in listTagString)
                        {
                            if (!string.IsNullOrEmpty(tag))
                            {
                                PatternSPDDCSet objPatternSet = null;
                                using (StringReader reader = new StringReader(tag))
                                {
                                    objPatternSet = (PatternSPDDCSet)PatternSetSerializer.Deserialize(reader);
                                    // Each pattern's risk level, confidence, count and monetary
                                    // value are copied. TemplateNames is copied only in DB mode,
                                    // and only DB mode serializes it again.
                                    foreach (PatternSPDDC patternItemobj in objPatternSet.PatternsSP)
                                    {
                                        if (!string.IsNullOrEmpty(patternItemobj.Name))
                                        {
                                            PatternElement objPatternElementSP = new PatternElement();
                                            objPatternElementSP.RiskLevel = patternItemobj.RiskLevel;

                                            objPatternElementSP.Confidence = patternItemobj.Confidence;

                                            objPatternElementSP.count = patternItemobj.Count;

                                            objPatternElementSP.Monetary = patternItemobj.Monetary;
                                            if (bForDB)
                                                objPatternElementSP.TemplateNames = patternItemobj.TemplateNames;
                                            // The first occurrence of a name wins. For example,
                                            // sets with "SSN" counts 3 and 5 produce a single
                                            // "SSN" entry with count 3, because later counts are
                                            // not added.
                                            if (!mapPatternCollection.ContainsKey(patternItemobj.Name))
                                            {
                                                mapPatternCollection.Add(patternItemobj.Name, objPatternElementSP);
                                            }
                                        }
                                    }
                                }

                            }

                        }
                        // An empty map returns an empty string rather than an empty "<ps></ps>"
                        // element.
                        if (mapPatternCollection.Count != 0)
                        {
                            strfinalTags = GetSerializeString(mapPatternCollection, bForDB);
                        }
                        return strfinalTags;
                    }
                }
                else
                {
                    return strfinalTags;
                }
            }
            catch (Exception ex)
            {
                return strfinalTags;
            }

        }

        /// <summary>
        /// Builds the XML by string concatenation in dictionary enumeration order, using each
        /// value's ToString. For example, key "X" with risk level 2, count 3, confidence 80 and
        /// monetary value 0 becomes
        /// "&lt;ps&gt;&lt;p&gt;&lt;n&gt;X&lt;/n&gt;&lt;rl&gt;2&lt;/rl&gt;&lt;c&gt;3&lt;/c&gt;&lt;cn&gt;80&lt;/cn&gt;&lt;mv&gt;0&lt;/mv&gt;&lt;/p&gt;&lt;/ps&gt;".
        /// DB mode inserts "&lt;t&gt;…&lt;/t&gt;" before "&lt;/p&gt;". An empty map gives
        /// "&lt;ps&gt;&lt;/ps&gt;".
        /// </summary>
        public string GetSerializeString(Dictionary<string, PatternElement> mapPatternCollection, bool bForDB = false)
        {
            string strfinalTags = string.Empty;
            foreach (var patternItem in mapPatternCollection)
            {
                strfinalTags = strfinalTags + "<p><n>" + patternItem.Key + "</n><rl>" + patternItem.Value.RiskLevel + "</rl><c>" + patternItem.Value.count + "</c><cn>" + patternItem.Value.Confidence + "</cn><mv>" + patternItem.Value.Monetary + "</mv>";
                if (bForDB)
                    strfinalTags = strfinalTags + "<t>" + patternItem.Value.TemplateNames + "</t>";
                strfinalTags = strfinalTags + "</p>";
            }
            return "<ps>" + strfinalTags + "</ps>";
        }

        /// <summary>
        /// Swaps every '&lt;' for '*' and every '&gt;' for ';', so "&lt;ps&gt;&lt;p&gt;" becomes
        /// "*ps;*p;". A null argument throws.
        /// </summary>
        public string GetSPTag(string strTag)
        {
            string strSPTag = strTag.Replace('<', '*');
            strSPTag = strSPTag.Replace('>', ';');
            return strSPTag;
        }
        /// <summary>
        /// This is the inverse of GetSPTag. The round trip only restores the original when that
        /// text contained no '*' or ';' of its own, because those are turned into brackets here
        /// too.
        /// </summary>
        public string GeDDTag(string strTag)
        {
            string strDDTag = strTag.Replace("*", "<");
            strDDTag = strDDTag.Replace(";", ">");
            return strDDTag;
        }
        /// <summary>
        /// Clears only LSTag1 and LSTag2. LSTag3 and LSTag4 keep their values. listItem.File.Name
        /// must already be loaded, or CSOM throws on first access. A failed request throws with
        /// the retry helper's failure text.
        /// </summary>
        public void RemoveTaxonomyTag(ClientContext context, ListItem listItem, List list, string strfileName, string TagValue, string strProfileCheckSum, bool bisOnline)
        {
            // Only the file name is compared, exactly. When it does not match, nothing is changed,
            // but the load and request below still run.
            if (listItem.File.Name == strfileName)
            {
                listItem["LSTag1"] = string.Empty;
                listItem["LSTag2"] = string.Empty;
                if (bisOnline)
                {
                    listItem.SystemUpdate();
                }
                else
                {
                    listItem.Update();
                }
            }
            // The load and the queued update share a single retried request.
            context.Load(listItem);
            string result = ExecuteQueryWithIncrementalRetry(context, 5, 30000, "RemoveTaxonomyTag1");
            if (result != "Success")
                throw new InvalidOperationException(result);
        }

        /// <summary>
        /// Opens its own context with the inline credentials and server address, walks every item
        /// of one list and returns the LSTag1 value of the item whose FileRef matches the fixed
        /// path. Any failure disposes the context and returns whatever was found before it, which
        /// may be an empty string.
        /// </summary>
        public string testTagging()
        {
            string strtagString = string.Empty;
            ClientContext context = null;
            try
            {
                NetworkCredential clientCredentials = new NetworkCredential("administrator", "<password>", "EXAMPLEDOMAIN");
                string serverUrl = "http://sp-server.example:1856/";

                context = new ClientContext(serverUrl);
                context.Credentials = clientCredentials;
                context.AuthenticationMode = ClientAuthenticationMode.Default;
                // The handler runs on every request this context sends.
                context.ExecutingWebRequest += new EventHandler<WebRequestEventArgs>(clientContext_ExecutingWebRequest);
                context.Load(context.Web);
                context.ExecuteQuery();
                ListItemCollectionPosition position = null;
                var list = context.Web.Lists.GetByTitle("MyDoc1");
                CamlQuery query = CamlQuery.CreateAllItemsQuery();
                query.ListItemCollectionPosition = position;
                ListItemCollection items = list.GetItems(query);
                context.Load(items);
                context.ExecuteQuery();
                bool bgetallitems = true;
                context.Load(list);
                context.ExecuteQuery();
                context.Load(items);
                context.ExecuteQuery();
                if (bgetallitems == true)
                {
                    // Each item is loaded in its own round trip, so a list of n items costs n
                    // requests.
                    foreach (var item in items)
                    {
                        context.Load(item);
                        context.ExecuteQuery();
                        String path = item["FileRef"].ToString();
                        if (path == "MyDoc1/regex data extensions (82) - Copy/data.pages")
                        {
                            string tag = (string)item["LSTag1"];
                            strtagString = tag;
                            item.Update();
                        }
                    }
                }
                context.ExecuteQuery();
                context.Dispose();
            }
            catch (Exception ex)
            {
                context?.Dispose();
            }
            return strtagString;
        }
        /// <summary>
        /// Adds the X-FORMS_BASED_AUTH_ACCEPTED header set to "f", which asks a mixed-mode
        /// SharePoint web application to use Windows authentication instead of the forms sign-in.
        /// </summary>
        private static void clientContext_ExecutingWebRequest(object sender, WebRequestEventArgs e)
        {
            try
            {
                e.WebRequestExecutor.WebRequest.Headers.Add("X-FORMS_BASED_AUTH_ACCEPTED", "f");
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Calls SetTaxonomyField only when the tag string, the item name and the profile checksum
        /// text are all non-empty, and does so on a fresh instance that is disposed afterwards.
        /// Skipped cases return false, as do failed writes and any exception, such as a null
        /// objProfile, which is swallowed here. The compliance text is passed through unchanged.
        /// </summary>
        public bool TagObject(bool bisOnline, Profile objProfile, ClientContext context, List lst, ListItem listItem, string itemName, string itemPath, Web web, string siteCollectionURL, string strTagstring, string strLastModifyTime, ModifyDetails objModifyDetails, bool IsReClass, string strTagCompliance)
        {
            Tagging objTagging = new Tagging();
            string ErrorString = string.Empty;
            bool bSuccess = false;
            try
            {
                if (!string.IsNullOrEmpty(strTagstring))
                {

                    if (!string.IsNullOrEmpty(itemName))
                    {
                        string strProfileCheckSum = objProfile.ProfileChecksum.ToString();
                        if (!string.IsNullOrEmpty(strProfileCheckSum))
                        {
                            if (objTagging.SetTaxonomyField(bisOnline, context, listItem, lst, itemName, strTagstring, strProfileCheckSum, web, objModifyDetails, IsReClass, strTagCompliance))
                            {
                                bSuccess = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
            if (objTagging != null)
            {
                objTagging.Dispose();
            }
            return bSuccess;
        }
        /// <summary>
        /// Besides the standard dispose pattern, this forces a full collection and waits for
        /// finalizers on every call. Any exception is swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Dispose(true);
                GC.SuppressFinalize(this);
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch
            {

            }
        }
        /// <summary>
        /// Repeated calls do nothing after the first. The component is disposed only when disposing
        /// is true, and the flag is set in both cases.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    component.Dispose();
                }
                disposed = true;
            }
        }
    }

}
