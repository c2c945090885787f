/*
 * Implements the extension behind one CAN send message node. It keeps the message's CAN ID and DLC
 * as parameters on the hosted IMalNode and checks them against the other messages and against the
 * message's child signal packets. Changes to the ID or DLC go through the Changing callbacks
 * first. Those callbacks ask the parent CanSendStandardModule which IDs are already used on the
 * connector, or derive a minimum DLC from the OR of the children's used-bit masks. The check
 * methods first let each child run its own CheckConfiguration. Then, only while this node and its
 * parent, connector, box and root chain are Active, they compare the Intel-ordered children's
 * masks in pairs and set Error, Warning or no status on each child. GenerateCanDbMessage turns the
 * message and its active signals into a CAN database export entry keyed by CAN ID; MalNode must be
 * set first because most members read it without a null check.
 */
using System;
using System.Collections.Generic;
using CALVETIX.IPEmotion.Acquisition.MalApi;
using CALVETIX.Shared.Base;
using CALVETIX.Shared.Types;

namespace CanSend
{
    /// <summary>フレーム全体の設定を格納し操作する extension モジュールです。</summary>
    public class CanSendStandardMessageModule : ICheckConfiguration, ICanSendMessage, IMalNodeExtension, ICheckCanConnectorConfiguration
    {
        /// <summary>ステータス Information の statusId。</summary>
        public const UInt16 STATUS_INFORMATION = 0;
        /// <summary>ステータス Error（CAN-ID の重複エラー）の statusId。</summary>
        public const UInt16 STATUS_ERROR_CAN_ID_CONFLICT = 1;

        /// <summary>canId に対応するパラメーター名。</summary>
        public const String PARAMETER_CAN_ID = "canId";
        /// <summary>dlc に対応するパラメーター名。</summary>
        public const String PARAMETER_DLC = "dlc";

        /// <summary>CAN_ID に指定できる標準 CAN ID 数の上限。</summary>
        public const UInt32 StandardCanIdLimit = 2048;
        /// <summary>CAN_ID に指定できる拡張 CAN ID 数の上限。</summary>
        public const UInt32 ExtendedCanIdLimit = 512 * 1024 * 1024;  // (2^29)
        /// <summary>拡張識別子を表すフラグ。CAN ID フィールドの最上位ビットを参照。</summary>
        public const UInt32 ExtendedCanIdFlag = 0x80000000;   // (2^31)

        /// <summary>自身が格納されている IMalNode 情報。メッセージモジュールを構成する IMalNode。</summary>
        IMalNode malNode = null;

        /// <summary>コンストラクター。</summary>
        public CanSendStandardMessageModule()
        {
        }

        /// <summary>自身が格納されている IMalNode への参照。</summary>
        public IMalNode MalNode
        {
            // Setting this is the precondition for CanID, Dlc, Active, ParentActive and every
            // check method, which all dereference the stored node directly.
            get { return (malNode); }
            set { malNode = value; }
        }

        /// <summary>
        /// ユーザー定義ノードの作成から最初の非同期コールでコールされます。
        /// 【専用コールバック】
        /// </summary>
        public void InitAfterUserCreate()
        {
            // canId を取得する
            UInt32 canId = this.CanID;

            // 取得した CAN ID が既に使用されている場合は、使用可能な CAN ID に置き換える
            UInt32 tempId = this.GetAvailableCanId(canId);
            // The ID is written back only when it is already taken. GetAvailableCanId returns its
            // input when no free neighbour exists, so that case also leaves the parameter
            // untouched.
            if (tempId != canId)
            {
                this.CanID = tempId;
            }
        }

        /// <summary>
        /// ファイルロード状態から復元された ExtensionList の通知でコールされます。
        /// 【専用コールバック】
        /// </summary>
        public void InitAfterLoad()
        {
            // nothing to do
        }

        /// <summary>
        /// ユーザー定義ノードの削除時に最後の非同期コールでコールされます。
        /// 【専用コールバック】
        /// </summary>
        public void CleanupBeforeUserDelete()
        {
            // nothing to do
        }

        /// <summary>
        /// メッセージの CAN ID に格納された CAN 識別子を 32 bit 数値表記で返却します。
        /// </summary>
        public UInt32 CanID
        {
            get
            {
                // Convert.ToUInt32 accepts whatever numeric type the node stores. Bit 31 of the
                // result is the extended flag (ExtendedCanIdFlag), so an extended ID reads as a
                // value of 0x80000000 or more.
                return Convert.ToUInt32(this.malNode.GetParameter(PARAMETER_CAN_ID));
            }
            set
            {
                // No range or conflict check happens here; validation is the job of CanIdChanging
                // and GetAvailableCanId.
                this.malNode.SetParameter(PARAMETER_CAN_ID, value);
            }
        }

        /// <summary>
        /// メッセージの DLC 情報をバイト数で返却します。
        /// </summary>
        public Byte Dlc
        {
            get
            {
                // Convert.ToByte throws OverflowException if the stored value is outside 0–255.
                return Convert.ToByte(this.malNode.GetParameter(PARAMETER_DLC));
            }
            set
            {
                this.malNode.SetParameter(PARAMETER_DLC, value);
            }
        }

        /// <summary>
        /// メッセージの DLC として指定可能な最小バイト数を取得します。
        /// </summary>
        public virtual Byte dlcMin
        {
            get
            {
                // Derives the minimum DLC from the children's masks: byteCount becomes the 1-based
                // index of the highest non-zero byte of the combined 64-bit mask.
                byte byteCount = 0;

                // 使用されているビットの最上位バイトから必要なバイト数を計算する
                {
                    byte i = 0;
                    ulong usedBitMask = 0;

                    // メッセージ内で使用されているビットの情報を取得する
                    usedBitMask = this.GetUsedBitMask();

                    // メッセージに使用されているビットを調べて、DLCの要求値（ビット要求値ではないので注意）を得る
                    for (i = 1; i <= 8; i++)
                    {
                        // Example: for mask 0x00FF0000 the mask is still non-zero at i = 1, 2 and
                        // 3 and zero after the third shift, so byteCount ends at 3. A zero mask
                        // yields 0.
                        if (usedBitMask != 0) byteCount = i;

                        usedBitMask >>= 8;
                    }
                }

                List<IMalNodeExtension> childExtensionList = null;
                CanSendStandardPacket childPacket = null;

                childExtensionList = this.malNode.ChildExtensionList;
                if (childExtensionList != null)
                {
                    foreach (IMalNodeExtension childNodeExtension in childExtensionList)
                    {
                        childPacket = childNodeExtension as CanSendStandardPacket;
                        // Intel 以外のバイトオーダーのシグナルを含んでいる場合は DLC8 として扱う。
                        if ((childPacket != null) &&
                            ByteOrder.Intel != childPacket.CanByteOrder)
                        {
                            // Any non-Intel child replaces the mask-based count with 8, and the
                            // scan stops at the first such child.
                            byteCount = 8;

                            break; // loop-exit
                        }
                    }
                }


                return (byteCount);
            }
        }

        /// <summary>
        /// IMalNode に設定された CanIDコンフリクトエラー に対応するステータス ID。
        /// </summary>
        public UInt16 StatusIdCanIdConflict
        {
            get { return (STATUS_ERROR_CAN_ID_CONFLICT); }
        }

        /// <summary>
        /// Active 状態を参照します。IMalNode やシグナルの有効状態を参照するのに使用します。
        /// IMalNode の Active 参照と同じです。
        /// </summary>
        public Boolean Active
        {
            get
            {
                return (this.malNode.Active);
            }
        }

        /// <summary>
        /// 自身の親階層の状態を確認します。
        /// 親、その親、さらにその親が Active の場合に、最上位のノードの Active を返します。
        /// 親階層が有効ではない状態での判定を行って矛盾のあるステータスを発行しないようにする判断に使用します。
        /// </summary>
        public Boolean ParentActive
        {
            get
            {
                Boolean parentActive = false;
                IMalNode parentNode = this.malNode.ParentMalNode;
                IMalNode connectorNode = null;
                IMalNode boxNode = null;
                IMalNode rootNode = null;

                // Stays false unless the parent, connector and box nodes all exist and are Active
                // and a root node exists; the result is then the root's own Active value. A chain
                // shorter than four levels therefore gives false.
                if (parentNode != null)
                {
                    // 親 → コネクター → ボックス → ルート の順に Active をたどる。
                    if (parentNode.Active)
                    {
                        connectorNode = parentNode.ParentMalNode;
                        if (connectorNode != null && connectorNode.Active)
                        {
                            boxNode = connectorNode.ParentMalNode;
                            if (boxNode != null && boxNode.Active)
                            {
                                rootNode = boxNode.ParentMalNode;
                                if (rootNode != null)
                                {
                                    parentActive = rootNode.Active;
                                }
                            }
                        }
                    }
                }

                // 親階層を検出できなかった場合 false

                return (parentActive);
            }
        }

        /// <summary>
        /// Active が変更されたときにコールされます。
        /// 【専用コールバック】
        /// </summary>
        /// <param name="newValue">変更後の Active パラメーター。</param>
        /// <returns>エラー文言を返します。空文字列を返した場合は問題なしと見なされます。</returns>
        public String OnActiveChanged(Object newValue)
        {
            // 親のコネクター設定チェックを依頼する。
            this.CheckCanConnectorConfiguration();

            // The connector check reports nothing back, so this callback always accepts the change
            // with an empty string.
            return (String.Empty);
        }

        /// <summary>
        /// CAN ID が書き換わる際（CAN ID 値が確定する前）にコールされるコールバック関数です。
        /// 変更が拒否された場合は、バリデーションエラーのポップアップが表示されます（変更がキャンセルされます）。
        /// </summary>
        /// <param name="newValue">変更後の CAN ID。</param>
        /// <returns>エラー文言を返します。空文字列を返した場合は問題なしと見なされます。</returns>
        public String CanIdChanging(Object newValue)
        {
            // Standard IDs must be below 2048 (11 bits) and extended ones below 2^29 (29 bits);
            // Tools.IsExtendedId picks which limit applies.
            UInt32 limit = StandardCanIdLimit;
            // newValue must box a UInt32. Any other boxed type makes this unboxing cast throw
            // InvalidCastException.
            UInt32 canId = (UInt32)newValue;

            UInt32 tempId = canId;
            Boolean extended = Tools.IsExtendedId(canId);
            if (extended)
            {
                limit = ExtendedCanIdLimit;
            }

            // Bit 31 is masked off before the range test. A standard 0x7FF (2047) passes and 0x800
            // (2048) fails, and an extended value passes only if its lower 31 bits are below
            // 536870912.
            if ((canId & 0x7FFFFFFF) < limit)
            {
                // If another message on the connector holds the ID, the change is rejected. The
                // message text suggests the ID that GetAvailableCanId would pick instead.
                if (false == this.IsCanIdAvailable(canId))
                {
                    tempId = this.GetAvailableCanId(canId);
                    return (String.Format(Configuration.Properties.Resources.CAN_ID_USED_BY_OTHER_COMPONENT, Tools.IdentifierFormatString(extended), canId, tempId));
                }

                return (String.Empty);
            }

            return (String.Format(Configuration.Properties.Resources.CAN_ID_OUT_OF_RANGE_HEX));
        }

        /// <summary>
        /// DLC が書き換わる際（DLC 値が確定する前）にコールされるコールバック関数です。
        /// 変更が拒否された場合は、バリデーションエラーのポップアップが表示されます（変更がキャンセルされます）。
        /// </summary>
        /// <param name="newValue">変更後の DLC。</param>
        /// <returns>エラー文言を返します。空文字列を返した場合は問題なしと見なされます。</returns>
        public String DlcChanging(Object newValue)
        {
            String message = String.Empty;

            // 値の比較
            Byte newDlc = (Byte) newValue;
            Byte oldDlc = this.Dlc;

            // 最小 DLC
            Byte byteCount = 0;

            // Keeping the current DLC always passes, so only an actual change is measured against
            // dlcMin.
            if (newDlc != oldDlc)
            {
                byteCount = dlcMin; // 最小DLC

                if (byteCount > 8)
                {
                    byteCount = 8;
                }

                // Example: signals reaching into byte 3 give a minimum of 3, so a new DLC of 2 is
                // rejected with that minimum in the message, and any value of 3 or more is
                // accepted.
                if (newDlc < byteCount)
                {
                    message = String.Format(Configuration.Properties.Resources.ERROR_DLC_SETTING_CONFLICT, byteCount);
                }
            }

            return (message);
        }

        /// <summary>
        /// DLC が変更された際にコールされるコールバック関数（Changed 関数）です。
        /// CheckConfiguration() を起動し、メッセージ上のシグナルを含めてチェックします。
        /// </summary>
        /// <param name="newValue">変更後の DLC。</param>
        public void DlcChanged(Object newValue)
        {
            // Runs after the new DLC is stored, so the children and the bit-overlap pass see the
            // committed value.
            this.CheckConfiguration();
        }

        /// <summary>
        /// 自身の子ノードモジュール（CanSendStandardPacket）すべての使用ビットマスクを OR 結合する。
        /// </summary>
        /// <returns>自身の子ノード（メッセージ上のシグナル）の使用ビットマスク。</returns>
        public UInt64 GetUsedBitMask()
        {
            // Passing null skips nothing, because every cast packet compares unequal to null.
            return (this.GetUsedBitMask(null));
        }
        /// <summary>
        /// 指定した子ノードモジュール（CanSendStandardPacket）を除き、自身の子ノードすべての使用ビットマスクを OR 結合する。
        /// </summary>
        /// <param name="packetToBeSkipped">ビットマスクの結合から除く子ノードモジュール。</param>
        /// <returns>自身の子ノード（メッセージ上のシグナル）の使用ビットマスク。</returns>
        public UInt64 GetUsedBitMask(CanSendStandardPacket packetToBeSkipped)
        {
            UInt64 usedBitMask       = 0;  // 戻り値

            List<IMalNodeExtension> childExtensionList = null;
            CanSendStandardPacket   childPacket        = null;

            // メッセージ上のシグナルの、ビット使用マスク情報の取得
            childExtensionList = this.malNode.ChildExtensionList;
            if (childExtensionList != null)
            {
                foreach (IMalNodeExtension nodeExtension in childExtensionList)
                {
                    // 使用ビットマスクの登録
                    childPacket = nodeExtension as CanSendStandardPacket;
                    // Overlapping bits simply merge in the OR, so this result shows the union of
                    // used bits and cannot reveal conflicts. VerifyBitMask detects those.
                    if ((childPacket != null) && packetToBeSkipped != childPacket)
                    {
                        usedBitMask |= childPacket.UsedBitMask;
                    }
                }
            }

            return (usedBitMask);
        }


        /// <summary>
        /// CAN ID の重複エラーのステータスを除去します。
        /// </summary>
        protected void ClearStatus()
        {
            // Clears only the conflict status on this message's own node; the children's conflict
            // statuses are set and removed in VerifyBitMask.
            MalNode.RemoveStatus(STATUS_ERROR_CAN_ID_CONFLICT);
        }

        /// <summary>
        /// 子ノードのシグナルが使用するビット位置がバッティングした場合に、影響のあるすべての IMalNode に
        /// Error（双方が Active の場合）または Warning を登録し、バッティングのないノードのステータスは除去する。
        /// </summary>
        private void VerifyBitMask(List<IMalNodeExtension> childExtensionList)
        {
            // Child conflicts are recorded under the same status ID as the CAN ID conflict
            // constant, so one RemoveStatus call per child clears either kind.
            String errorMessage = String.Format(Configuration.Properties.Resources.ERROR_CAN_SIGNAL_SETTING_CONFLICT);
            UInt16 statusId = STATUS_ERROR_CAN_ID_CONFLICT;

            int i = 0;
            int j = 0;

            List<IMalNode> nodes = null;
            List<UInt64> nodeValues = null;
            List<int> nodeStates = null;

            CanSendStandardPacket packet = null;

            // A supplied list is mapped to the children's nodes so that callers can check a
            // collection with a pending child added or removed; null falls back to the node's
            // current children.
            if (childExtensionList != null)
            {
                nodes = new List<IMalNode>(childExtensionList.Count);
                foreach (IMalNodeExtension child in childExtensionList)
                {
                    if (child != null)
                    {
                        nodes.Add(child.MalNode);
                    }
                }
            }
            else
            {
                nodes = MalNode.ChildMalNodeList;
            }

            nodeValues = new List<UInt64>(nodes.Count);
            nodeStates = new List<int>(nodes.Count);

            // 子ノードを走査してビットマスク（使用ビット情報）を取得する
            for (i = 0; i < nodes.Count; i++)
            {
                // Value and state entries are added only for nodes that have an extension.
                if (nodes[i] != null && nodes[i].Extension != null)
                {
                    // 各シグナルモジュール（CanSendStandardPacket）の使用 CAN ビット情報
                    packet = nodes[i].Extension as CanSendStandardPacket;
                    nodeStates.Add(0);
                    if (packet != null)
                    {
                        // Intel 配置のシグナルのみ比較対象とする
                        if (packet.CanByteOrder == ByteOrder.Intel)
                        {
                            nodeValues.Add(packet.UsedBitMask);
                        }
                        else
                        {
                            nodeValues.Add(0);
                        }
                    }
                    else
                    {
                        nodeValues.Add(0);
                    }
                }
            }

            // 相互比較による、重複しているビット位置（情報）をリストアップ。（各子ノードを順番に走査）
            for (i = 0; i < nodeValues.Count - 1; i++)
            {
                for (j = i + 1; j < nodeValues.Count; j++)
                {
                    if (0 != (nodeValues[i] & nodeValues[j]))
                    {
                        if (nodes[i].Active && nodes[j].Active)
                        {
                            nodeStates[i] = 2;  // エラー（ビット位置のバッティング）
                            nodeStates[j] = 2;  // エラー（ビット位置のバッティング）
                        }
                        else
                        {
                            // The check against 2 keeps an Error from an earlier pair from being
                            // downgraded to a Warning by a later pair that involves an inactive
                            // node.
                            if (nodeStates[i] < 2)
                            {
                                nodeStates[i] = 1;  // ワーニング（ビット位置のバッティング）
                            }
                            if (nodeStates[j] < 2)
                            {
                                nodeStates[j] = 1;  // ワーニング（ビット位置のバッティング）
                            }
                        }
                    }
                }
            }

            // 各子ノードの処理（状態の登録等）
            for (i = 0; i < nodeStates.Count; i++)
            {
                // State 2 adds an Error and state 1 a Warning. State 0 removes the status, so a
                // child that no longer overlaps loses its earlier conflict status on this pass.
                switch (nodeStates[i])
                {
                    case 2:
                        nodes[i].AddStatusError(statusId, errorMessage);
                        break;
                    case 1:
                        nodes[i].AddStatusWarning(statusId, errorMessage);
                        break;
                    default:
                        nodes[i].RemoveStatus(statusId);
                        break;
                }
            }

        }


        /// <summary>
        /// 自身の子ノード（CanSendStandardPacket）の使用ビット情報を比べて、
        /// バッティングがある場合にバッティングにかかわるノードに Error を通知する。
        /// </summary>
        protected void VerifyNodeConfiguration()
        {
            // 自身の子ノードコレクションを取得
            List<IMalNodeExtension> childExtensionList = null;
            childExtensionList = this.MalNode.ChildExtensionList;

            // 取得したコレクションを使用し状態情報の更新
            VerifyNodeConfiguration(childExtensionList);
        }
        /// <summary>
        /// 指定したコレクションを使用し使用済みビットの衝突（状態）を確認する。
        /// </summary>
        /// <param name="childExtensionList">CAN ビット位置の衝突を調べる子ノードコレクション。</param>
        private void VerifyNodeConfiguration(List<IMalNodeExtension> childExtensionList)
        {
            // ステータスのクリア
            this.ClearStatus();

            // 情報更新の意味があるか検証し、必要性がある場合に実行する
            if (Active && ParentActive)
            {
                // ビットマスクの走査の実施
                VerifyBitMask(childExtensionList);
            }
        }


        /// <summary>
        /// 指定した子ノードモジュールを含めて、メッセージ上のシグナルをチェックする。
        /// </summary>
        /// <param name="nodeToInclude">解析対象に含める子ノードモジュールの情報。現在の子ノードコレクションとは別に存在するため個別に渡す。</param>
        public void CheckSignalsInMessageIncludeNode(IMalNodeExtension nodeToInclude)
        {
            // MalNode が保持する（現在の）子ノードコレクションを取得
            List<IMalNodeExtension> childExtensionList = null;
            childExtensionList = this.MalNode.ChildExtensionList;

            // 追加対象のノード情報をコレクションに追加し走査
            if (null != nodeToInclude)
            {
                // Contains prevents adding the same extension twice; a duplicate would be compared
                // against itself and its own non-zero bits flagged as overlapping.
                if (!childExtensionList.Contains(nodeToInclude))
                {
                    childExtensionList.Add(nodeToInclude);
                }
            }

            this.CheckSignalsInMessage(childExtensionList);
        }
        /// <summary>
        /// Counterpart of the include variant: the given extension is removed from the collection
        /// before the signals are checked, so it takes no part in the overlap comparison. Remove
        /// does nothing if the extension is absent.
        /// </summary>
        public void CheckSignalsInMessageExcludeNode(IMalNodeExtension nodeToExclude)
        {
            // MalNode が保持する（現在の）子ノードコレクションを取得
            List<IMalNodeExtension> childExtensionList = null;
            childExtensionList = this.MalNode.ChildExtensionList;

            // 除外対象のノード情報をコレクションから除外して走査
            childExtensionList.Remove(nodeToExclude);

            this.CheckSignalsInMessage(childExtensionList);
        }

        /// <summary>
        /// 自身のチェックをすべての子ノードに通知し、
        /// さらに、使用されている CAN フレーム上のビット位置が正しいかどうかのチェックと情報の登録を行う。
        /// </summary>
        public void CheckConfiguration()
        {
            List<IMalNodeExtension> childExtensionList = null;
            childExtensionList = this.MalNode.ChildExtensionList;

            // Unlike CheckSignalsInMessage, this path goes through VerifyNodeConfiguration, so it
            // also clears the message's own conflict status.
            CheckConfiguration(childExtensionList);
        }

        private void CheckConfiguration(List<IMalNodeExtension> childExtensionList)
        {
            // 各シグナルの内容変更通知
            if (childExtensionList != null)
            {
                ICheckConfiguration childExtension;
                foreach (IMalNodeExtension targetExtension in childExtensionList)
                {
                    childExtension = targetExtension as ICheckConfiguration;
                    if (null != childExtension)
                    {
                        // Each child runs its own check before the overlap pass below.
                        childExtension.CheckConfiguration();
                    }
                }
            }

            // メッセージモジュールのステータスと子ノードのエラー/ワーニングを更新する。

            this.VerifyNodeConfiguration(childExtensionList);
        }

        /// <summary>
        /// CAN メッセージ上のシグナルのチェックを行い、シグナルのエラー状態を更新する。
        /// </summary>
        public void CheckSignalsInMessage()
        {
            // MalNode が保持する（現在の）子ノードコレクションを取得
            List<IMalNodeExtension> childExtensionList = null;
            childExtensionList = this.MalNode.ChildExtensionList;

            this.CheckSignalsInMessage(childExtensionList);
        }
        private void CheckSignalsInMessage(List<IMalNodeExtension> childExtensionList)
        {
            // 各シグナルの内容変更通知
            if (childExtensionList != null)
            {
                ICheckConfiguration childExtension;
                foreach (IMalNodeExtension targetExtension in childExtensionList)
                {
                    childExtension = targetExtension as ICheckConfiguration;
                    if (null != childExtension)
                    {
                        childExtension.CheckConfiguration();
                    }
                }
            }

            // メッセージのビットバッティングチェック
            //「子ノードのステータス（Error）を更新」
            if (Active && ParentActive)
            {
                // This path never clears the message's own conflict status; it only re-evaluates
                // the children, under the same Active chain condition.
                VerifyBitMask(childExtensionList);
            }
        }

        /// <summary>
        /// 同じコネクター上に登録されているメッセージの CAN-ID リストを返却します。
        /// </summary>
        /// <param name="objectToBeSkipped">登録済みの CAN ID リストから排除したいメッセージ（モジュール）を指定します。</param>
        /// <returns>CAN ID のリスト。親モジュールがない場合は null。</returns>
        public List<UInt32> GetUsedCanIdsOnConnector(Object objectToBeSkipped)
        {
            List<UInt32> canIdList = null;
                
            // 自身の親（CanSendStandardModule）から CAN-ID リストを取得
            CanSendStandardModule parentModule = null;
            // Returns null when the parent extension is not a CanSendStandardModule. Otherwise the
            // parent decides which entry objectToBeSkipped removes from the list.
            parentModule = this.malNode.ParentExtension as CanSendStandardModule;

            if (null != parentModule)
            {
                canIdList = parentModule.GetUsedCanIdsOnConnector(objectToBeSkipped);
            }

            return (canIdList);
        }

        /// <summary>
        /// 自身のメッセージの CAN DB エクスポート用メッセージ情報を生成する処理。
        /// 有効な子ノードのシグナル情報を登録し、引数 messageMap 上に格納して返す。
        /// </summary>
        /// <param name="canConnector">メッセージが配置されている CAN コネクターの SDK モジュール。</param>
        /// <param name="messageMap">CAN ID ごとのメッセージを格納する、引数入出力用連想配列。</param>
        /// <returns>生成（または既存）のメッセージ。有効な子ノードに不正なものがある場合は null。</returns>
        public CALVETIX.Export.CanDB.CanMessage GenerateCanDbMessage(IMalConnectorCan canConnector, Dictionary <UInt32, CALVETIX.Export.CanDB.CanMessage> messageMap)
        {
            CALVETIX.Export.CanDB.CanMessage canMessage = null;

            int checkResult = 0;

            IMalPacket childNode = null;
            // checkResult counts the Active children and becomes -1 at the first Active child that
            // is not Valid. Inactive children are ignored, so a message with no active children
            // still gets an entry.
            foreach (IMalNode node in this.MalNode.ChildMalNodeList)
            {
                // 有効な子ノードがすべて Valid かどうかのチェック
                if (node.Active)
                {
                    if (!node.Valid)
                    {
                        checkResult = -1;
                        break;
                    }
                    checkResult++;
                }
            }

            // A negative result leaves canMessage null, and null is what the caller receives.
            if (checkResult >= 0)
            {
                // メッセージの作成
                if (!messageMap.TryGetValue(this.CanID, out canMessage))
                {
                    canMessage = new CALVETIX.Export.CanDB.CanMessage(this.CanID, this.MalNode.Name, this.Dlc, this.MalNode.SampleRate, true);
                    canMessage.Comment = MalNode.Comment;
                    // The extended flag comes from the connector's UseExtendedIDs setting, not
                    // from bit 31 of this message's ID.
                    canMessage.IsExtended = canConnector.UseExtendedIDs;

                    // Modify Dictionary Map
                    messageMap.Add(this.CanID, canMessage);
                }

                List<IMalNodeExtension> childExtensionList = null;

                childExtensionList = this.MalNode.ChildExtensionList;
                // 子ノードそれぞれに対しシグナル情報を生成 & 登録
                {
                    // シグナル情報の宣言
                    CALVETIX.Export.CanDB.CanDBSignal canDbSignal = null;
                    CALVETIX.Export.CanDB.Range range = null;
                    Boolean signed = false;
                    CALVETIX.Export.CanDB.DataType dataType;
                    CALVETIX.Export.CanDB.FactorOffsetScaling factorOffsetScaling = null;
                    CALVETIX.Export.CanDB.ByteOrder byteOrder = CALVETIX.Export.CanDB.ByteOrder.INTEL;    // Type Default

                    int canStartBit;
                    int canBitCount;
                    CALVETIX.Export.CanDB.DataFormat dataFormat = null;

                    // The foreach casts every child extension to CanSendStandardPacket, so any
                    // other extension type in the list throws InvalidCastException.
                    foreach (CanSendStandardPacket childExtension in childExtensionList)
                    {
                        childNode = childExtension.MalNode as IMalPacket;

                        // 有効な子ノードのみ登録する
                        if (childNode.Active)
                        {
                            range = new CALVETIX.Export.CanDB.Range(childNode.DisplayMin, childNode.DisplayMax);
                            signed = Tools.IsSigned(childNode.DataType);
                            dataType = Tools.ConvertDataTypeForCANdbExport(childNode.DataType);
                            factorOffsetScaling = new CALVETIX.Export.CanDB.FactorOffsetScaling(childNode.ScalingFactor, childNode.ScalingOffset);

                            byteOrder = CALVETIX.Export.CanDB.ByteOrder.INTEL;
                            canStartBit = Convert.ToInt32(childExtension.CanStartBit);
                            canBitCount = Convert.ToInt32(childExtension.CanBitCount);
                            // Intel keeps the start bit as it is. Motorola and MotorolaNokia both
                            // export as MOTOROLA with the start bit converted by
                            // IntelToMotorolaStartbit, and any other order falls back to INTEL
                            // unchanged.
                            switch (childExtension.CanByteOrder)
                            {
                                case ByteOrder.Intel:
                                    byteOrder = CALVETIX.Export.CanDB.ByteOrder.INTEL;
                                    break;
                                case ByteOrder.Motorola: // Forward
                                    byteOrder = CALVETIX.Export.CanDB.ByteOrder.MOTOROLA;
                                    canStartBit = CanMessageHelper.IntelToMotorolaStartbit(canStartBit, canBitCount);
                                    break;
                                case ByteOrder.MotorolaNokia:  // Backward
                                    byteOrder = CALVETIX.Export.CanDB.ByteOrder.MOTOROLA;
                                    canStartBit = CanMessageHelper.IntelToMotorolaStartbit(canStartBit, canBitCount);
                                    break;
                                default:
                                    byteOrder = CALVETIX.Export.CanDB.ByteOrder.INTEL;
                                    break;
                            }

                            dataFormat = new CALVETIX.Export.CanDB.DataFormat(Convert.ToUInt32(canStartBit), dataType, Convert.ToUInt32(canBitCount), signed);

                            canDbSignal = new CALVETIX.Export.CanDB.CanDBSignal(childNode.Name, childNode.Comment, childNode.PhysicalUnit, this.CanID, byteOrder, range, dataFormat, factorOffsetScaling, childNode.SampleRate);

                            // シグナルに子ノードの参照をセットする
                            canDbSignal.Tag = childNode;

                            canDbSignal.AddAttribute(new CALVETIX.Export.CanDB.CanDbAttribute("OriginalName", childNode.Name));

                            // A negative setting selects the automatically determined digit count
                            // for the attribute.
                            if (childNode.DigitsAfterDecimalPoint < 0)
                            {
                                canDbSignal.AddAttribute(new CALVETIX.Export.CanDB.CanDbAttribute("DigitsAfterDecimalPoint", childNode.DigitsAfterDecimalPointAutomatically.ToString()));
                            }
                            else
                            {
                                canDbSignal.AddAttribute(new CALVETIX.Export.CanDB.CanDbAttribute("DigitsAfterDecimalPoint", childNode.DigitsAfterDecimalPoint.ToString()));
                            }
                            // The no-value marker is rendered as a string for the data type and
                            // then parsed back, so the attribute holds the typed value.
                            canDbSignal.AddAttribute(new CALVETIX.Export.CanDB.CanDbAttribute("NoValueValue", DataTypeExtension.GetNoValueValueFromString(DataTypeExtension.GetNoValueString(childNode.DataType, childNode.NoValueValue), childNode.DataType)));

                            // Signals are appended to the message even when it came from the map,
                            // which is how several modules sharing an ID merge their signals.
                            canMessage.AddSignal(canDbSignal);
                        }
                    }
                }
            }

            return (canMessage);
        }

        /// <summary>
        /// CAN ネットワーク接続（親）の設定確認。
        /// </summary>
        public void CheckCanConnectorConfiguration()
        {
            // 検証対象かどうかのチェック
            ICheckCanConnectorConfiguration parentExtension = null;

            // When the parent extension lacks the interface, the connector check is skipped.
            parentExtension = this.malNode.ParentExtension as ICheckCanConnectorConfiguration;
            if (null != parentExtension)
            {
                parentExtension.CheckCanConnectorConfiguration();
            }
        }

        // -------------------------
        // 以下は親のメソッドを使用する CanSendStandardMessageModule の専用メソッド

        /// <summary>
        /// CAN ID が使用可能かどうかを親モジュールに問い合わせて判定します。
        /// </summary>
        /// <param name="canIdUnderTest">自身が使用しようとしている CAN ID 値。</param>
        /// <returns>自身が使用することが可能な CAN ID の場合は true -> 使用可能 / 使用不可は false が返却される。</returns>
        private Boolean IsCanIdAvailable(UInt32 canIdUnderTest)
        {
            Boolean isAvailable = false;

            CanSendStandardModule parentModule = null;

            parentModule = this.malNode.ParentExtension as CanSendStandardModule;
            // The parent module makes the decision, and this message passes itself along with the
            // ID under test.
            isAvailable = parentModule.IsCanIdAvailable(this, canIdUnderTest);

            return (isAvailable);
        }

        /// <summary>
        /// 指定した CAN ID が同じコネクター上の他のメッセージで使用されている場合に、近くの使用可能な CAN ID を探します。
        /// 使用可能な CAN ID が見つからない場合は、指定した値を返却しステータス情報を登録します。
        /// </summary>
        /// <param name="defaultCanId"></param>
        /// <returns>CAN ID が使用可能であれば指定した値がそのまま返却され、使用出来ない場合は、使用済みの CAN ID 以外の値を返却します。</returns>
        private UInt32 GetAvailableCanId(UInt32 defaultCanId)
        {
            int i = 0;

            List<UInt32> usedCanIdsList = null;
            UInt32 targetId = defaultCanId;
            UInt32 canIdLimit = StandardCanIdLimit;

            Boolean extended = Tools.IsExtendedId(targetId);
            if (extended)
            {
                canIdLimit = ExtendedCanIdLimit;
            }

            // 同じコネクターに所属するメッセージが使用している ID のリストを取得
            usedCanIdsList = GetUsedCanIdsOnConnector(this);

            // Only an ID that already appears in the list returned for this message (with this
            // passed as the object to skip) is reassigned; otherwise the input is returned
            // unchanged.
            if ((usedCanIdsList.Count > 0) && (usedCanIdsList.Contains(defaultCanId)))
            {
                // List を昇順に並び替え
                usedCanIdsList.Sort();

                // 指定した CAN ID と異なる種類（標準/拡張）の値をリストから除く
                if (extended && ((usedCanIdsList[0] & ExtendedCanIdFlag) == 0))
                {
                    // 先頭側の標準 CAN ID 値を切り取る。

                    for (i = 0; (i < usedCanIdsList.Count) && (0 == (usedCanIdsList[i] & ExtendedCanIdFlag)); i++);

                    // After sorting, standard IDs (bit 31 clear) come before extended IDs (bit 31
                    // set). For an extended target the leading standard run is cut off here.
                    usedCanIdsList.RemoveRange(0, i);
                }
                else if (!extended && ((usedCanIdsList[usedCanIdsList.Count - 1] & ExtendedCanIdFlag) != 0))
                {
                    // 末尾側の拡張 CAN ID 値を切り取る。

                    for (i = 0; (i < usedCanIdsList.Count) && (0 == (usedCanIdsList[i] & ExtendedCanIdFlag)); i++) ;

                    // For a standard target, the trailing run of extended IDs is cut off from the
                    // first index whose bit 31 is set.
                    usedCanIdsList.RemoveRange(i, usedCanIdsList.Count - i);
                }

                // 重複する要素を削除する
                for (i = usedCanIdsList.Count - 2; i >= 0; i--)
                {
                    // Equal values are adjacent after sorting, and walking backwards keeps the
                    // indexes valid after each RemoveAt. Example: 5,5,6 becomes 5,6.
                    if (usedCanIdsList[i + 1] == usedCanIdsList[i])
                    {
                        usedCanIdsList.RemoveAt(i + 1);
                    }
                }

                // 連続した CAN ID の塊のうち、自身の CAN ID を含むものを探す。
                if (usedCanIdsList.Count > 0)
                {
                    defaultCanId = targetId;

                    i = usedCanIdsList.IndexOf(defaultCanId);

                    // Walks to the end of the consecutive run that contains the target and takes
                    // the next value. Example: used 0x100, 0x101, 0x102, 0x105 with target 0x101
                    // stops at 0x102, giving 0x103.
                    if (i >= 0)
                    {
                        // 探索終了条件：末尾要素か、次の値が不連続になっているインデックス値とする
                        for (; i < usedCanIdsList.Count - 1 && (usedCanIdsList[i + 1]) == (usedCanIdsList[i] + 1); i++) ;

                        // 塊の直後の値を候補とする
                        if (i < usedCanIdsList.Count)
                        {
                            defaultCanId = usedCanIdsList[i] + 1;
                        }

                        // If the value after the run reaches the limit, the search goes below the
                        // run instead. Example: standard used 0x7FE, 0x7FF with target 0x7FE gives
                        // 0x800 = 2048, so the code tries downward.
                        if ((defaultCanId & 0x7FFFFFFF) == (canIdLimit))
                        {
                            // 上限に達した場合は、塊の直前の値を探す。
                            defaultCanId = targetId;

                            i = usedCanIdsList.IndexOf(defaultCanId);

                            // Moves back to the first element of the run; in the 0x7FE example
                            // there is no earlier element, so the candidate becomes 0x7FD.
                            while (i > 0 && usedCanIdsList[i - 1] == usedCanIdsList[i] - 1)
                            {
                                i--;
                            }
                            defaultCanId = usedCanIdsList[i] - 1;

                            // A candidate of 0, or one that Tools.IsExtendedId classifies
                            // differently from the target, counts as no free ID.
                            if ((defaultCanId == 0) || (Tools.IsExtendedId(defaultCanId) != Tools.IsExtendedId(targetId)))
                            {
                                // 割当不能：指定した値を返却し、ステータス情報を登録する
                                defaultCanId = targetId;

                                // With no free ID, the original value is kept and an information
                                // status naming the message is added to its node.
                                this.malNode.AddStatusInformation(String.Format(Configuration.Properties.Resources.NO_INDIVIDUAL_CAN_IDENTIFIER_AVAILABLE, this.malNode.Name, Tools.IdentifierFormatString(extended)));
                            }
                        }

                    }
                }
            }

            // Returns either the unchanged input or a value outside the used run next to it.
            return (defaultCanId);
        }


    }
}
