/*
 * Gathers the machine, SMB, firewall, logon-policy, Guest, share, printer and server-service data
 * for one check run. Each Lazy field queries its source only on the first read of its property,
 * and the result is cached for the lifetime of this instance. The default Lazy mode runs each
 * factory once even under concurrent first access. If a factory throws, that exception is cached
 * and rethrown on every later read.
 */
using System;
using System.Collections.Generic;

namespace ShareFix.Core
{
    // 一次体检内部共用的底座：同一项数据只取一次。
    //
    // 只在体检里用，不影响修复流程：体检之后还跟着修复，
    // 每次修复操作都应该读到真实的最新状态，缓存必须止于一次体检。
    internal sealed class CheckContext
    {
        private readonly Lazy<MachineInfo> _machine = new Lazy<MachineInfo>(() => NetInfo.Get(true));
        private readonly Lazy<SmbState> _smb = new Lazy<SmbState>(SmbSettings.Read);
        private readonly Lazy<FirewallProfileState> _firewall = new Lazy<FirewallProfileState>(FirewallManager.GetState);
        private readonly Lazy<NetworkLogonPolicy> _deny = new Lazy<NetworkLogonPolicy>(SecurityPolicy.GetDenyNetworkLogon);
        /// <summary>
        /// The Guest account is looked up by this fixed name.
        /// </summary>
        private readonly Lazy<LocalUserInfo> _guest = new Lazy<LocalUserInfo>(() => AccountPolicy.GetUser("Guest"));
        private readonly Lazy<List<ShareEntry>> _shares = new Lazy<List<ShareEntry>>(ShareManager.ListShares);
        private readonly Lazy<List<PrinterEntry>> _printers = new Lazy<List<PrinterEntry>>(PrinterSupport.ListPrinters);
        private readonly Lazy<ServiceInfo> _server = new Lazy<ServiceInfo>(() => Services.Get("LanmanServer"));

        public MachineInfo Machine { get { return _machine.Value; } }
        public SmbState Smb { get { return _smb.Value; } }
        public FirewallProfileState Firewall { get { return _firewall.Value; } }
        public NetworkLogonPolicy DenyNetworkLogon { get { return _deny.Value; } }
        public LocalUserInfo Guest { get { return _guest.Value; } }
        public List<ShareEntry> Shares { get { return _shares.Value; } }
        public List<PrinterEntry> Printers { get { return _printers.Value; } }
        public ServiceInfo ServerService { get { return _server.Value; } }
    }
}
