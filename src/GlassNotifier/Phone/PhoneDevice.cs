using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using GlassNotifier.Symmetric;

namespace GlassNotifier.Phone;

/// <summary>
///   Per-paired-device record: display name, stored token hash and the
///   time the device was added.
/// </summary>
internal record PhoneDevice(string Name, string TokenHash, DateTime Added);
