/*
 * Manages the CanSendStandardMessageModule children of a standard-module node. It passes creation
 * setup and configuration checks down to them. It collects the CAN IDs they use, so ID conflicts
 * can be tested through the parent CanSendConnectorCan extension. It finds messages by ID and
 * builds CAN-database export messages from valid, active children. Connector checks are passed up
 * to the parent node's extension.
 */
using System;
using System.Collections.Generic;

using CALVETIX.IPEmotion.Acquisition.MalApi;
using CALVETIX.Export;
using CanDB = CALVETIX.Export.CanDB;

namespace CanSend
{
public class CanSendStandardModule: IGenerateCanDbMessageList, IGetUsedCanIds, ICheckConfiguration, ICanSendMessageList, IMalNodeExtension, ICheckCanConnectorConfiguration
{
    private const ushort STATUS_INFORMATION = 0;
    private IMalNode malNode = null;

    #region Implementation of IMalNodeExtension

    /// <summary>
    /// Passes creation setup only to children whose extension is a CanSendStandardMessageModule;
    /// other children are left alone.
    /// </summary>
    public void InitAfterUserCreate()
    {
        CanSendStandardMessageModule standardMessageModule = null;

        List<IMalNode> childNodes = malNode.ChildMalNodeList;
        foreach (IMalNode childNode in childNodes)
        {
            standardMessageModule = childNode.Extension as CanSendStandardMessageModule;
            if (standardMessageModule != null)
            {
                standardMessageModule.InitAfterUserCreate();
            }
        }
    }

    public void InitAfterLoad()
    {
    }

    public void CleanupBeforeUserDelete()
    {   
    }

    public IMalNode MalNode
    {
        get { return malNode; }
        set { malNode = value; }
    }
    #endregion

    public String OnActiveChanged(Object newValue)
    {
        CheckCanConnectorConfiguration();
        return String.Empty;
    }//OnActiveChanged()

    #region Verification
    protected void ClearStatus()
    {
    }

    protected void VerifyNodeConfiguration()
    {
        ClearStatus();
    }
    #endregion Verification

    #region Implementation of ICheckConfiguration

    /// <summary>
    /// Clears this node's own status first, then asks every child extension that implements
    /// ICheckConfiguration to check itself.
    /// </summary>
    public void CheckConfiguration()
    {
        List<IMalNodeExtension> childNodeExtensions = null;
        VerifyNodeConfiguration();
        childNodeExtensions = MalNode.ChildExtensionList;
        foreach (IMalNodeExtension childNodeExtension in childNodeExtensions)
        {
            ICheckConfiguration childConfiguration = childNodeExtension as ICheckConfiguration;
            if (childConfiguration != null)
            {
                childConfiguration.CheckConfiguration();
            }
        }
    }
    #endregion

    #region Implementation of IGetUsedCanIds

    /// <summary>
    /// Returns null when the parent's extension is not a CanSendConnectorCan; otherwise it returns
    /// the connector-wide list built without objectToBeSkipped.
    /// </summary>
    public List<UInt32> GetUsedCanIdsOnConnector(Object objectToBeSkipped)
    {
        List<UInt32> ids = null;

        CanSendConnectorCan connectorCan;

        connectorCan = malNode.ParentExtension as CanSendConnectorCan;
        if (connectorCan != null)
        {
            ids = connectorCan.GetUsedCanIds(objectToBeSkipped);
        }

        return ids;
    }//GetUsedCanIdsOnConnector()
    
    /// <summary>
    /// objectToBeSkipped lets a message test its own ID without clashing with itself. For example,
    /// if another active module already uses 0x100, testing 0x100 returns false.
    /// </summary>
    public Boolean IsCanIdAvailable(Object objectToBeSkipped, UInt32 canIdUnderTest)
    {
        Boolean valid = true;

        List<UInt32> canIdsUsed = GetUsedCanIdsOnConnector(objectToBeSkipped);
        if (canIdsUsed.Contains(canIdUnderTest))
        {
            //canID is allready in use
            valid = false;
        }

        return valid;
    }//IsCanIdAvailable()

    /// <summary>
    /// Counts only message modules that are active and whose ancestors are active. The skipped
    /// object is excluded by reference, and duplicate IDs are kept in the list.
    /// </summary>
    public List<UInt32> GetUsedCanIds(Object objectToBeSkipped)
    {
        List<UInt32> ids = new List<uint>();

        List<IMalNodeExtension> childNodeExtensions = malNode.ChildExtensionList;
        if (childNodeExtensions != null)
        {
            CanSendStandardMessageModule messageModule;
            foreach (IMalNodeExtension childExtension in childNodeExtensions)
            {
                messageModule = childExtension as CanSendStandardMessageModule;
                if ((messageModule != null) && (messageModule != objectToBeSkipped))
                {
                    if (messageModule.Active && messageModule.ParentActive)
                    {
                        ids.Add(messageModule.CanID);
                    }
                }
            }//foreach childNodeExtensions
        }//if (childNodes != null)

        return ids;
    }//GetUsedCanIds()
    #endregion Implementation of IGetUsedCanIds

    #region Implementation of ICanSendMessageList

    /// <summary>
    /// Matches on CAN ID whether or not a module is active, so a result with more than one entry
    /// shows a shared ID.
    /// </summary>
    public List<CanSendStandardMessageModule> GetMessageWithId(UInt32 identifier)
    {
        List<CanSendStandardMessageModule> messagesWithId = new List<CanSendStandardMessageModule>();

        List<IMalNodeExtension> childNodeExtensions = malNode.ChildExtensionList;
        CanSendStandardMessageModule messageModule = null;

        if (childNodeExtensions != null)
        {
            foreach (IMalNodeExtension childExtension in childNodeExtensions)
            {
                messageModule = childExtension as CanSendStandardMessageModule;
                if (messageModule != null)
                {
                    if (messageModule.CanID == identifier)
                    {
                        messagesWithId.Add(messageModule);
                    }
                }
            }//foreach childNodeExtensions
        }//if (childNodes != null)

        return messagesWithId;
    }//GetMessageWithId()
    #endregion

    //ICheckCanConnectorConfiguration
    public void CheckCanConnectorConfiguration()
    {
        ICheckCanConnectorConfiguration parentExtension = malNode.ParentExtension as ICheckCanConnectorConfiguration;
        if (parentExtension != null)
        {
            parentExtension.CheckCanConnectorConfiguration();
        }
    }//CheckCanConnectorConfiguration()

    #region Implementation of ICanSendMessageList
    /// <summary>
    /// Includes every child extension that implements ICanSendMessage, whether active or not.
    /// </summary>
    public List<ICanSendMessage> GetMessageList()
    {
        List<ICanSendMessage> messageList = new List<ICanSendMessage>();

        List<IMalNodeExtension> childNodeExtensions = malNode.ChildExtensionList;
        ICanSendMessage canSendMessage = null;

        if (childNodeExtensions != null)
        {
            foreach (IMalNodeExtension childExtension in childNodeExtensions)
            {
                canSendMessage = childExtension as ICanSendMessage;
                if (canSendMessage != null)
                {
                    messageList.Add(canSendMessage);
                }
            }//foreach childNodeExtensions
        }//if (childNodes != null)

        return messageList;
    }
    #endregion

    #region Implementation of IGenerateCanDbMessageList

    /// <summary>
    /// Returns null if the node is missing or invalid, and an empty list if the node is inactive.
    /// The whole result becomes null as soon as an active child is invalid or yields no message.
    /// Every child extension is cast to CanSendStandardMessageModule by the foreach.
    /// </summary>
    public IEnumerable<CanDB.CanMessage> GenerateCanDbMessageList(IMalConnectorCan canConnector, 
                                                                  Dictionary<uint, CanDB.CanMessage> messageMap)
    {
        List<CanDB.CanMessage> canDbMessageList = null;
        List<IMalNodeExtension> childNodes = null;
        CanDB.CanMessage canMessageExport = null;

        if ((MalNode != null) && (MalNode.Valid))
        {
            //create a list for all messages
            canDbMessageList = new List<CanDB.CanMessage>();

            childNodes = MalNode.ChildExtensionList;
            if (MalNode.Active)
            {
                IMalNode malNodeChild;
                foreach (CanSendStandardMessageModule standardMessageModule in childNodes)
                {
                    malNodeChild = standardMessageModule.MalNode;
                    // The reset matters: an active but invalid child must reach the failure branch
                    // instead of reusing the previous child's message.
                    canMessageExport = null;
                    if (malNodeChild.Active)
                    {
                        if (malNodeChild.Valid)
                        {
                            canMessageExport = standardMessageModule.GenerateCanDbMessage(canConnector, messageMap);
                        }
                        
                        if (canMessageExport != null)
                        {
                            //don't add messages that have no name or no signals inside
                            if ((canMessageExport.Name != null) && (canMessageExport.Signals.Count > 0))
                            {
                                canDbMessageList.Add(canMessageExport);
                            }
                        }
                        else
                        {
                            // A single failing active child discards every message collected so
                            // far.
                            canDbMessageList = null;
                            break;
                        }
                    }
                }//foreach childNodes
            }
        }//if ((MalNode != null) && (IsValid))

        return canDbMessageList;
    }//GenerateCanDbMessageList()
    #endregion

}//CLASS CanSendStandardModule
}
