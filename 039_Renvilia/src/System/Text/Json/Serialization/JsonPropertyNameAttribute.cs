/*
 * Holds a replacement name that MyContractResolver writes over a property's serialized name, using
 * the first attribute found.
 */
using System;
using System.Collections.Generic;using System.Linq;using System.Text;
using Microsoft.CodeAnalysis;
namespace System.Text.Json.Serialization{
  internal class JsonPropertyNameAttribute:System.Attribute{
    public string Name{ get;}
    public JsonPropertyNameAttribute(string name){ Name=name;}
  }
}
