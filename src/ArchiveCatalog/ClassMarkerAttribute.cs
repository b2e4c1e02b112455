/*
 * Defines an attribute for classes only, allowed once per class and not inherited.
 */
using System;

namespace ArchiveCatalog
{
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
  public class ClassMarkerAttribute : Attribute
  {
  }
}
