/*
 * Flags classifying a transform matrix: 0 is identity, and translation (1) and scaling (2) can
 * combine to 3.
 */
using System;

namespace System.Windows.Media
{
    [Flags]
    internal enum MatrixTypes
    {
        TRANSFORM_IS_IDENTITY = 0,
        TRANSFORM_IS_TRANSLATION = 1,
        TRANSFORM_IS_SCALING = 2,
        TRANSFORM_IS_UNKNOWN = 4
    }
}
