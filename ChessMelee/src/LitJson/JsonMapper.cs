/*
 * Declares shared LitJson mapping types: a condition enum, exporter and importer delegates in
 * typed and object-based forms, a wrapper factory delegate and per-member metadata.
 */
using System;
using System.Reflection;

using LitJson;

namespace LitJson
{
	internal enum Condition
	{
		InArray,
		InObject,
		NotAProperty,
		Property,
		Value
	}

	public delegate void ExporterFunc<T> (T obj, JsonWriter writer);
	internal delegate void                ExporterFunc    (object obj, JsonWriter writer);

	public delegate TValue ImporterFunc<TJson, TValue> (TJson input);
	internal delegate object               ImporterFunc    (object input);

	public delegate IJsonWrapper WrapperFactory ();

	internal struct PropertyMetadata
	{
		public MemberInfo Info;
		public bool       IsField;
		public Type       Type;
	}
}
