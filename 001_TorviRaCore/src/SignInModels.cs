/*
 * Holds the two records of a device-code sign-in: its start details and the resulting token.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace TorviRa.Core;

public sealed record SignInStart(string DeviceCode, string UserCode, string VerifyUrl, int Interval, int ExpiresIn);

public sealed record SignInResult(string Token);
