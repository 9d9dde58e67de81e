/*
 * Data-free marker attribute; MyContractResolver marks any property carrying it as ignored during
 * serialization.
 */
using System;
using System.Collections.Generic;using System.Linq;using System.Text;
using Microsoft.CodeAnalysis;
namespace System.Text.Json.Serialization{
  internal class JsonIgnoreAttribute:System.Attribute{
    public JsonIgnoreAttribute(){
    }
  }
}
