/*
 * Declares a message-only exception and an immutable activation record.
 */
using System;using System.IO;namespace WebRaporMotoru.Web;sealed class ComponentConflict(string message):Exception(message){}
/// <summary>
/// ExpectedActive may be null; Archived defaults to false.
/// </summary>
sealed record ComponentActivation(int? ExpectedActive,int Version,bool Archived=false);
