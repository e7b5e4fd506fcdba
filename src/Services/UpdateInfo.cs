/*
 * Holds one update's version, download URL, release notes, SHA-256 text and minimum-version rule;
 * every string starts empty rather than null.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace RalviLia.Services
{
    public class UpdateInfo
    {
        public string Version { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
        public string ReleaseNotes { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public bool IsMinVersionForced { get; set; }
        public string MinVersion { get; set; } = "";
    }
}
