using System;
using System.Collections.Generic;
using System.Linq;
using CALVETIX.IPEmotion.Acquisition.MalApi;
using CALVETIX.Export.CanDB;
using System.IO;
using CALVETIX.Export;

namespace CanSend
{
    /// <summary>
    /// Connector-level extension. It collects the CAN IDs of its children, marks message nodes that
    /// share an ID, and exports the active messages to a CAN DB or XML CAN DB file.
    /// </summary>
    public class CanSendConnectorCan : IMalNodeExtension, IGetUsedCanIds, ICheckConfiguration, ICheckCanConnectorConfiguration
    {
        private const UInt16 STATUS_INFORMATION = 0;
        private IMalNode malNode;

        /// <summary>
        /// Initializes a newly user created object after it has been added to the system tree and is now completely initialized.
        /// This function is also called for demo (example) objects after they have been added to the system tree.
        /// </summary>
        public void InitAfterUserCreate()
        {
        }

        /// <summary>
        /// Initializes a newly user created or loaded object after loading the configuration. 
        /// This function is only called for loaded objects after the loading process and not for objects loaded as examples.
        /// </summary>
        public void InitAfterLoad()
        {
            
        }

        /// <summary>
        /// Called when functions of MalConfigurationExtension are needed but the Extension is empty or displays the wrong
        /// type, e.g. Mal.InsertNodeByConfiguration expects a type at the position passed to BuildNodeExtension.
        /// This function is called just before the CleanupBeforeUserDelete function of the extension is called.
        /// This function is not called for automatically generated modules. They do not exist anymore when the server is shut down
        /// and are specially treated in the Acquisition Service.
        /// </summary>
        public void CleanupBeforeUserDelete()
        {
        }

        /// <summary>
        /// Property to access the MalNode associated with this Extension.
        /// </summary>
        public IMalNode MalNode
        {
            get { return malNode; }
            set { malNode = value; }
        }

        /// <summary>
        /// The same messageMap goes to every active child, so an entry created by one child is
        /// visible to the children after it. The result is empty when there are no children. It is
        /// null as soon as any child returns null.
        /// </summary>
        internal IEnumerable<CanMessage> GenerateCanDbMessageList()
        {
            // Create a new list.
            List<CanMessage> messageList = new List<CanMessage>();
            // Creating the map of CAN Messages that already have been exported.
            Dictionary<uint, CanMessage> messageMap = new Dictionary<uint, CanMessage>();
            // Get the child extension list of the assigned can database node.
            IMalConnectorCan canConnector = MalNode as IMalConnectorCan;
            // Build the configuration for the can database.
            IEnumerable<CanMessage> newMessages = null;
            List<IMalNodeExtension> childExtensionList = null;
            IGenerateCanDbMessageList messageListIf = null;
            childExtensionList = malNode.ChildExtensionList;
            if (childExtensionList != null)
            {
                foreach (IMalNodeExtension extension in childExtensionList)
                {
                    messageListIf = extension as IGenerateCanDbMessageList;
                    // Only use child nodes that are activated.
                    if (messageListIf != null && extension.MalNode.Active)
                    {
                        newMessages = messageListIf.GenerateCanDbMessageList(canConnector, messageMap);
                        if (newMessages != null)
                        {
                            messageList.AddRange(newMessages);
                        }
                        else
                        {
                            // One failing child discards all messages gathered so far. Callers
                            // treat null as "cannot export", so a partial database is never
                            // written.
                            messageList = null;
                            break;
                        }
                    }
                }
            }
            return messageList;
        }

        /// <summary>
        /// Returns null when the connector is not Valid or message generation failed. An empty
        /// message list still yields a database, but one without nodes, which Export reports as "no
        /// channels found".
        /// </summary>
        internal CanDB GenerateCanDbForExport()
        {
            IMalConnectorCan canConnector = MalNode as IMalConnectorCan;
            string connectorName = canConnector.Name.Trim();
            string protocolName = (canConnector.MalSystem as IMalNode).Name.Trim();
            CanDB database = null;
            List<CanMessage> canMessage = null;
            if (canConnector != null && canConnector.Valid)
            {
                // This cast holds because GenerateCanDbMessageList builds and returns a
                // List<CanMessage>.
                canMessage = (List<CanMessage>)GenerateCanDbMessageList();
                if (canMessage != null)
                {
                    // Create new database.
                    database = new CanDB(protocolName, Convert.ToUInt32(canConnector.BaudRate));
                    // Add node to CanDB for messages of the can connector.
                    if (canMessage.Count > 0)
                    {
                        // All messages go under one node named after the trimmed connector name.
                        // The database itself carries the trimmed system name and the connector
                        // baud rate.
                        database.AddNode(connectorName, canMessage);
                    }
                }
            }
            return database;
        }

        public string ExportToCanDb(string fileName)
        {
            return Export(ImportExportType.CanDb, fileName);
        }

        public string ExportToXMLCanDb(string fileName)
        {
            return Export(ImportExportType.XmlCanDb, fileName);
        }

        /// <summary>
        /// Returns an empty string on success and the error text otherwise. File creation and write
        /// failures are also added to the node as status information.
        /// </summary>
        internal string Export(ImportExportType exportType, string fileName)
        {
            string result = string.Empty;
            string exportTypeLogText = string.Empty;
            CanDB database = null;
            FileStream stream = null;
            switch (exportType)
            {
                case ImportExportType.CanDb:
                    exportTypeLogText = String.Format(CanSend.Configuration.Properties.Resources.EXPORT_TYPE_CAN_DB);
                    break;
                case ImportExportType.XmlCanDb:
                    exportTypeLogText = String.Format(CanSend.Configuration.Properties.Resources.EXPORT_TYPE_XML_CAN_DB);
                    break;
                // An unsupported type returns before the configuration check and before any file
                // is touched.
                default:
                    result = String.Format(CanSend.Configuration.Properties.Resources.EXPORT_UNSUPPORTED_TYPE);
                    return result;
            }
            // Recheck configuration.
            CheckConfiguration();
            // Generate CanDB for export.
            database = GenerateCanDbForExport();
            // The configuration was rechecked just above, so the node statuses match the data
            // being exported.
            if (database != null)
            {
                if (database.Nodes.Count > 0)
                {
                    // FileMode.Create truncates an existing file. If opening fails, stream stays
                    // null, the write block is skipped, and result carries the error.
                    try
                    {
                        // Create export file.
                        stream = File.Open(fileName, FileMode.Create);
                    }
                    catch (Exception)
                    {
                        // Error log, export file could not be created.
                        result = String.Format(CanSend.Configuration.Properties.Resources.CANDB_FILE_CREATION_FAILED, exportTypeLogText, fileName);
                        malNode.AddStatusInformation(result);
                    }
                    if (stream != null)
                    {
                        try
                        {

                            // The finally block closes the stream even when a writer throws. The
                            // outer catch can then delete the incomplete file without an open
                            // handle on it.
                            try
                            {
                                switch (exportType)
                                {
                                    case ImportExportType.CanDb:
                                        CanDBWriter writer = null;
                                        writer = new CanDBWriter(stream);
                                        writer.Write(database, true);
                                        break;
                                    case ImportExportType.XmlCanDb:
                                        XMLCanDbWriter.Write(stream, database);
                                        break;
                                    default:
                                        result = String.Format(CanSend.Configuration.Properties.Resources.EXPORT_UNSUPPORTED_TYPE);
                                        break;
                                }
                            }
                            finally
                            {
                                stream.Close();
                            }
                            // result stays empty only when one of the two writers ran without
                            // throwing.
                            if (String.IsNullOrEmpty(result))
                            {
                                // Success, configuration was exported.
                                malNode.AddStatusInformation(String.Format(CanSend.Configuration.Properties.Resources.CANDB_EXPORT_SUCCESSFULL, exportTypeLogText, MalNode.Name, fileName));
                            }
                        }
                        catch (Exception)
                        {
                            // Error log, writing the export file failed; the partial file is removed.
                            result = String.Format(CanSend.Configuration.Properties.Resources.CANDB_WRITING_FILE_FAILED, exportTypeLogText, fileName);
                            malNode.AddStatusInformation(result);
                            // Only the catch of a failed write reaches this, and the file was
                            // already closed by the inner finally.
                            File.Delete(fileName);
                        }
                    }
                }
                else
                {
                    // Error, no channel information found.
                    result = String.Format(CanSend.Configuration.Properties.Resources.CANDB_EXPORT_NO_CHANNELS_FOUND, exportTypeLogText, MalNode.Name);
                }
            }
            else
            {
                // Error, cant export the configuration.
                result = String.Format(CanSend.Configuration.Properties.Resources.CANDB_EXPORT_FAILED, exportTypeLogText, MalNode.Name); 
            }
            return result;
        }

        /// <summary>
        /// Enabling or disabling the connector changes which duplicate IDs count as errors, so the
        /// whole connector is rechecked. The empty return never rejects the change.
        /// </summary>
        public string OnActiveChanged(object newValue)
        {
            CheckCanConnectorConfiguration();
            return String.Empty;
        }

        protected void ClearStatus()
        {
        }

        /// <summary>
        /// Finds CAN IDs used by more than one message under this connector. Messages on such an ID
        /// get an error or a warning. Messages whose ID is unique, or that are disabled, lose any
        /// conflict status left from an earlier check.
        /// </summary>
        protected void VerifyNodeConfiguration()
        {
            // Clear status information.
            ClearStatus();
            // Initialize this node
            Int32 i;
            String statusText;
            bool anyConflictsOnThisId = false;
            bool parentsActive = true;
            bool isEnabledForAcquisition = false;
            bool isEnabledForImport = false;
            IMalNode messageNode = null;
            UInt16 statusId;
            // Nothing is skipped. Disabled messages are included, so an ID shared with a disabled
            // message still counts as a duplicate here.
            List<uint> canIdList = GetUsedCanIds(null);
            List<uint> filteredCanIdList = new List<uint>();
            List<uint> idCount = null;
            List<List<ICanSendMessage>> idAssociatedMessages = null;
            List<List<Boolean>> idAssociatedEnableStatus = null;
            List<ICanSendMessage> canMessageList = null;
            ICanSendMessageList messageListIf = null;
            List<IMalNodeExtension> childExtensionList = null;
            // Get all IDs which are used.
            canIdList.Sort();
            // Find conflicting IDs.
            for( i = 1; i < canIdList.Count; i++)
			{
                // After sorting, equal IDs sit next to each other. Example: [5,5,5,7] gives
                // filtered [5], and the Contains test keeps 5 from being added twice.
                if ((canIdList[i - 1] == canIdList[i]) && !filteredCanIdList.Contains(canIdList[i]))
                {
                    filteredCanIdList.Add(canIdList[i]);
                }
            }
            // Create list with ID, list references to messages for each ID and also a list for every ID with the status if the message is enabled in respect to the configuration.
            idCount = new List<uint>(filteredCanIdList.Count);
            // Index i in all three lists refers to filteredCanIdList[i].
            idAssociatedMessages = new List<List<ICanSendMessage>>(filteredCanIdList.Count);
            idAssociatedEnableStatus = new List<List<Boolean>>(filteredCanIdList.Count);
            for (i = 0; i < filteredCanIdList.Count; i++)
            {
                idCount.Add(0);
                idAssociatedMessages.Add(new List<ICanSendMessage>());
                idAssociatedEnableStatus.Add(new List<Boolean>());
            }
            // Go through the configuration tree other extensions and check for messages - add them to the known message list.
            parentsActive = MalNode.Active;
            // A message counts as enabled only if this connector, its parent, the system and the
            // configuration are all Active.
            parentsActive &= MalNode.ParentMalNode.Active;
            parentsActive &= MalNode.MalSystem.Active;
            parentsActive &= MalNode.MalConfiguration.Active;
            childExtensionList = MalNode.ChildExtensionList;
            foreach (IMalNodeExtension extension in childExtensionList)
            {
                messageListIf = extension as ICanSendMessageList;
                isEnabledForAcquisition = parentsActive && extension.MalNode.Active;
                if (messageListIf != null)
                {
                    canMessageList = messageListIf.GetMessageList();
                    foreach (ICanSendMessage canMessage in canMessageList)
                    {
                        isEnabledForImport = isEnabledForAcquisition && canMessage.Active && canMessage.ParentActive;
                        if (isEnabledForImport)
                        {
                            // IndexOf is used so that each message is recorded against its own
                            // duplicate ID.
                            i = filteredCanIdList.IndexOf(canMessage.CanID); //using indexOf and not read the idCount info to keep the info of wich message is which Id
                            if (i >= 0)
                            {
                                if (isEnabledForImport)
                                {
                                    // If the message is not diseable count it.
                                    idCount[i]++;
                                }
                                // Add to associated messages list, so we can remove and add the associated status.
                                idAssociatedMessages[i].Add(canMessage);
                                idAssociatedEnableStatus[i].Add(isEnabledForImport);
                            }
                            else
                            {
                                // If no conflict remove the status information - there might be an existing conflict.
                                statusId = canMessage.StatusIdCanIdConflict;
                                // The ID is not duplicated, so a conflict status from an earlier
                                // run is removed.
                                canMessage.MalNode.RemoveStatus(statusId);
                            }
                        }
                        else
                        {
                            // Remove status for disabled messages - there might be an existing conflict.
                            statusId = canMessage.StatusIdCanIdConflict;
                            canMessage.MalNode.RemoveStatus(statusId);
                        }
                    }
                }
            }
            // Add status for all conflicting IDs.
            for (i = 0; i < filteredCanIdList.Count; i++)
            {
                statusText = String.Format(CanSend.Configuration.Properties.Resources.ERROR_STATUS_CAN_ID_CONFLICT, 
                    Tools.IdentifierFormatString(Tools.IsExtendedId(filteredCanIdList[i])), filteredCanIdList[i]);
                // An error needs at least two enabled messages on the ID. Example: ID 0x100 used
                // by one enabled and one disabled message gives count 1, so the enabled one only
                // gets a warning.
                anyConflictsOnThisId = idCount[i] > 1;
                for (Int32 j = 0; j < idAssociatedMessages[i].Count; j++)
                {
                    ICanSendMessage canMessage = idAssociatedMessages[i][j];
                    if (canMessage != null)
                    {
                        messageNode = canMessage.MalNode;
                        statusId = canMessage.StatusIdCanIdConflict;
                        if (anyConflictsOnThisId && idAssociatedEnableStatus[i][j])
                        {
                            messageNode.AddStatusError(statusId, statusText);
                        }
                        else
                        {
                            messageNode.AddStatusWarning(statusId, statusText);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Order matters. A message module's own check clears status id StatusIdCanIdConflict on
        /// its node, so the duplicate-ID check must run after the children or its results would be
        /// wiped.
        /// </summary>
        public void CheckConfiguration()
        {
            List<IMalNodeExtension> childExtensionList = null;
            // Iterate over all child nodes.
            childExtensionList = MalNode.ChildExtensionList;
            foreach (IMalNodeExtension extension in childExtensionList)
            {
                ICheckConfiguration checker = extension as ICheckConfiguration;
                if (checker != null)
                {
                    checker.CheckConfiguration();
                }
            }
            // Add a check that verifies if any Can IDs are used twice!
            VerifyNodeConfiguration();
        }

        /// <summary>
        /// Concatenates the IDs reported by every child without removing duplicates, because the
        /// conflict check depends on them. objectToBeSkipped is passed through unchanged. The
        /// result is never null; it is empty without children.
        /// </summary>
        public List<uint> GetUsedCanIds(object objectToBeSkipped)
        {
            List<uint> childNodeSearchResult = null;
            List<uint> result = new List<uint>();
            // Get extension list.
            List<IMalNodeExtension> childExtensionList = null;
            IGetUsedCanIds finder = null;
            childExtensionList = malNode.ChildExtensionList;
            if (childExtensionList != null)
            {
                foreach (IMalNodeExtension extension in childExtensionList)
                {
                    finder = extension as IGetUsedCanIds;
                    if (finder != null)
                    {
                        childNodeSearchResult = finder.GetUsedCanIds(objectToBeSkipped);
                        if (childNodeSearchResult != null)
                        {
                            for (Int32 i = 0; i < childNodeSearchResult.Count; i++)
                            {
                                result.Add(childNodeSearchResult[i]);
                            }
                            childNodeSearchResult = null;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Children call this after their own changes, so any change to a message reruns the full
        /// connector check, including the duplicate-ID check.
        /// </summary>
        public void CheckCanConnectorConfiguration()
        {
            CheckConfiguration();
        }
    }
}
