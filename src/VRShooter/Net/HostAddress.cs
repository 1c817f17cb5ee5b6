/*
 * Defines address kinds, network roles, and a plain struct pairing an address with its kind and
 * three text fields.
 */
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace VRShooter.Net
{
    public enum AddressKind { LocalNetwork, Vpn, Internet }

    public enum NetRole { Offline, Host, Client }

    public struct HostAddress
    {
        public string Address;
        public AddressKind Kind;
        public string Label;
        public string Advice;
        public string Code;
    }
}
