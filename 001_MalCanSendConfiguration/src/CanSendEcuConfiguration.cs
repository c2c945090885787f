/*
 * Collects CAN messages that sit three levels below this node, under second-level children
 * (synchGroup, then protocolFreeRunning, then ecu), and passes them to the connector-wide checks
 * and the export. GetMessageCanDbList gathers the MessageCanDbList of every active third-level
 * node whose path is active, and GetMessageWithId, GetUsedCanIds and CheckConfiguration filter or
 * forward over that list. GenerateCanDbMessageList instead asks each active, valid
 * protocolFreeRunning node's CanSendProtocolFreerunning extension for export messages, and turns
 * any failure into null. GetMessageList walks the same tree without Active filtering.
 * CheckCanConnectorConfiguration hands the request up to the parent extension.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALVETIX.IPEmotion.Acquisition.MalApi;
using CALVETIX.Export.CanDB;

namespace CanSend
{
    public class CanSendEcuConfiguration : IGenerateCanDbMessageList, IGetUsedCanIds, ICheckConfiguration, ICanSendMessageList, IMalNodeExtension, ICheckCanConnectorConfiguration
    {
        /// <summary>
        /// Tree node this extension is attached to, set through MalNode; every traversal below
        /// starts from it.
        /// </summary>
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
        /// Returns an empty list, never null, when this node is null or inactive. A null or
        /// inactive node at any level hides its whole subtree, and third-level nodes that do not
        /// implement IMalMessageListCanDb are skipped.
        /// </summary>
        public List<IMalMessageCanDb> GetMessageCanDbList()
        {
            List<IMalMessageCanDb> canDbMessageList = new List<IMalMessageCanDb>();
            List<IMalMessageCanDb> messageCanDblist = null;
            IMalMessageListCanDb messageListIf = null;
            if (malNode != null && malNode.Active)
            {
                foreach (IMalNode synchGroup in malNode.ChildMalNodeList)
                {
                    if( synchGroup != null && synchGroup.Active)
                    {
                        foreach (IMalNode protocolFreeRunning in synchGroup.ChildMalNodeList)
                        {
                            if( protocolFreeRunning != null && protocolFreeRunning.Active)
                            {
                                foreach (IMalNode ecu in protocolFreeRunning.ChildMalNodeList)
                                {
                                    messageListIf = ecu as IMalMessageListCanDb;
                                    if( messageListIf != null && ecu.Active)
                                    {
                                        messageCanDblist = messageListIf.MessageCanDbList;
                                        if (messageCanDblist != null)
                                        {
                                            canDbMessageList.AddRange(messageCanDblist);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return canDbMessageList;
        }

        /// <summary>
        /// Rebuilds the full message list on each call and matches CanID exactly, so an ID shared
        /// by several messages returns all of them, and an unused ID returns an empty list.
        /// </summary>
        public List<IMalMessageCanDb> GetMessageWithId(UInt32 identifier)
        {
            List<IMalMessageCanDb> messageWithId = new List<IMalMessageCanDb>();
            List<IMalMessageCanDb> messageList = null;
            messageList = GetMessageCanDbList();
            if (messageList != null)
            {
                foreach (IMalMessageCanDb candbMessage in messageList)
                {
                    if (candbMessage != null && candbMessage.CanID == identifier)
                    {
                        messageWithId.Add(candbMessage);
                    }
                }
            }
            return messageWithId;
        }

        /// <summary>
        /// Result contract: an empty list when this node is null or inactive, because there is
        /// nothing to export. Null when this node or any active child on the path is invalid, or
        /// when a protocol returns null. CanSendConnectorCan treats null as failure and abandons
        /// the whole export. Inactive children are skipped and do not affect the result.
        /// </summary>
        public IEnumerable<CanMessage> GenerateCanDbMessageList(IMalConnectorCan canConnector, Dictionary<UInt32, CanMessage> messageMap)
        {
            List<CanMessage> messageList = new List<CanMessage>();
            IEnumerable<CanMessage> newMessages = null;
            CanSendProtocolFreerunning protocol = null;
            if (malNode != null && malNode.Active)
            {
                if (malNode.Valid)
                {
                    foreach (IMalNode synchGroup in malNode.ChildMalNodeList)
                    {
                        if (synchGroup != null && synchGroup.Active)
                        {
                            if (synchGroup.Valid)
                            {
                                foreach (IMalNode protocolFreeRunning in synchGroup.ChildMalNodeList)
                                {
                                    if (protocolFreeRunning != null && protocolFreeRunning.Active)
                                    {
                                        if (protocolFreeRunning.Valid)
                                        {
                                            protocol = protocolFreeRunning.Extension as CanSendProtocolFreerunning;
                                            // messageMap comes from the caller and is handed on
                                            // unchanged, so all protocols under the connector
                                            // share one map of already exported messages.
                                            newMessages = protocol.GenerateCanDbMessageList(canConnector, messageMap);
                                            if (newMessages != null)
                                            {
                                                messageList.AddRange(newMessages);
                                            }
                                            else
                                            {
                                                // A null from the protocol marks failure, so the
                                                // messages gathered so far are discarded rather than
                                                // exported in part.
                                                messageList = null;
                                            }
                                        }
                                        else
                                        {
                                            messageList = null;
                                        }
                                    }
                                    // Stops asking further protocols once the list is null, and
                                    // the check after the inner loop then stops the outer loop
                                    // too. Example: the first synch group exports two messages,
                                    // then the second synch group holds an invalid
                                    // protocolFreeRunning node. The list becomes null, both loops
                                    // end, and the two messages are dropped.
                                    if (messageList == null)
                                    {
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                messageList = null;
                            }
                        }
                        if (messageList == null)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    // An invalid node yields null before any child is examined.
                    messageList = null;
                }
            }
            return messageList;
        }

        /// <summary>
        /// Adds one ID per message, so repeated IDs stay in the list. The connector sorts the
        /// combined list and reports equal neighbours as conflicts, so removing duplicates here
        /// would hide conflicts. objectToBeSkipped is compared by reference, which lets a given
        /// message be left out of the count.
        /// </summary>
        public List<UInt32> GetUsedCanIds(object objectToBeSkipped)
        {
            List<UInt32> usedCanIds = new List<UInt32>();
            List<IMalMessageCanDb> canDbMessageList = null;
            // Go through all message lists from all databases.
            canDbMessageList = GetMessageCanDbList();
            if (canDbMessageList != null)
            {
            	ICanSendMessage canMessage;
                foreach (IMalMessageCanDb candbMessage in canDbMessageList)
                {
					// When the node's extension is not an ICanSendMessage, canMessage is null and
					// only the node's own Active flag decides whether its ID counts. Otherwise
					// ParentActive must also hold.
					canMessage = ((IMalNode)candbMessage).Extension as ICanSendMessage;
                    // Check if the message exists - might be an object, synchronisation group, database or something else.
                    if (candbMessage != null &&
                        candbMessage != objectToBeSkipped &&
                        ((IMalNode)candbMessage).Active && (canMessage == null || canMessage.ParentActive))
                    {
                        usedCanIds.Add(candbMessage.CanID);
                    }
                }
            }
            return usedCanIds;
        }

        /// <summary>
        /// Runs the check of each collected message whose extension implements ICheckConfiguration.
        /// Messages in inactive branches are not in the list and are not checked here. The
        /// connector calls this before its own duplicate-ID verification.
        /// </summary>
        public void CheckConfiguration()
        {
            List<IMalMessageCanDb> canDbMessageList = null;
            canDbMessageList = GetMessageCanDbList();
            if (canDbMessageList != null)
            {
                foreach (IMalMessageCanDb candbMessage in canDbMessageList)
                {
                    ICheckConfiguration checker = ((IMalNode)candbMessage).Extension as ICheckConfiguration;
                    if (checker != null)
                    {
                        checker.CheckConfiguration();
                    }
                }
            }
        }

        /// <summary>
        /// Unlike GetMessageCanDbList, this applies no Active check at any level, so disabled
        /// messages are returned as well. The connector needs them to remove stale CAN ID conflict
        /// status from messages that are now disabled. It reads the child extensions of each
        /// third-level node, not the MessageCanDbList.
        /// </summary>
        public List<ICanSendMessage> GetMessageList()
        {
            List<ICanSendMessage> eventMessageList = new List<ICanSendMessage>();
            List<IMalNodeExtension> childExtensionList = null;
            ICanSendMessage eventMessage = null;
            if (malNode != null)
            {
                foreach (IMalNode synchGroup in malNode.ChildMalNodeList)
                {
                    if (synchGroup != null)
                    {
                        foreach (IMalNode protocolFreeRunning in synchGroup.ChildMalNodeList)
                        {
                            if (protocolFreeRunning != null)
                            {
                                foreach (IMalNode ecu in protocolFreeRunning.ChildMalNodeList)
                                {

                                    childExtensionList = ecu.ChildExtensionList;
                                    foreach (IMalNodeExtension extension in childExtensionList)
                                    {
                                        eventMessage = extension as ICanSendMessage;
                                        if (eventMessage != null)
                                        {
                                            eventMessageList.Add(eventMessage);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return eventMessageList;
        }

        /// <summary>
        /// Passes the request to the parent extension when that extension implements
        /// ICheckCanConnectorConfiguration. CanSendConnectorCan, for example, responds by rerunning
        /// the configuration check over all its children. Otherwise the call does nothing.
        /// </summary>
        public void CheckCanConnectorConfiguration()
        {
            ICheckCanConnectorConfiguration protocol = malNode.ParentExtension as ICheckCanConnectorConfiguration;
            if (protocol != null)
            {
                protocol.CheckCanConnectorConfiguration();
            }
        }
    }
}
