/*
 * Blanks a text that repeats from one band to the next. Each hide-repeated text object with a
 * single text part is compared with the value its Id had in the band passed to the previous call.
 * That state lives in _previous and is replaced on every call, so bands must go through one
 * instance in output order.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics.X86;
using System.Text.Json;
using System.Text.Json.Nodes;

using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization.Metadata;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace WebRaporMotoru;

internal sealed class ReportDuplicateText
{
	private Dictionary<string, string> _previous = new(StringComparer.Ordinal);
	internal MeasuredBand Apply(MeasuredBand band)
	{
		var current = new Dictionary<string, string>(StringComparer.Ordinal);
		PreparedObject[]? objects = null;
		for(int index = 0; index < band.Objects.Length; index++)
		{
			PreparedObject item = band.Objects[index];
			if(item.Definition is ReportTextObject text && text.HideRepeated)
			{
				string[]? parts = item.TextParts;
				if(parts?.Length != 1)
				{
					continue;
				}
				string value = parts[0];
				// Throws on a repeated Id within one band. The shown value is stored even when it
				// is hidden, so a run A, A, A blanks the second and third.
				current.Add(text.Id, value);
				if(!_previous.TryGetValue(text.Id, out var previous) || value != previous || value.Length == 0)
				{
					continue;
				}
				// The array is copied only on the first hidden object, so a band with nothing
				// hidden is returned unchanged.
				objects ??= (PreparedObject[])band.Objects.Clone();
				objects[index] = item with
				{
					Definition = text with { Action = null, Bookmark = null },
					Text = item.Text with { Lines = [] },
					TextParts = [""],
					DocumentLink = null
				};
			}
		}
		_previous = current;
		return objects == null ? band : band with { Objects = objects };
	}
}
