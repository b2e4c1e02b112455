/*
 * Applies and combines WPF 2D affine matrices in place by working on their internal fields,
 * choosing cheaper arithmetic from each matrix's type flags. TransformRect maps a rectangle to the
 * box that bounds its image. MultiplyMatrix stores the product of two matrices in the first.
 * TranslateMatrix places a translation before an existing matrix.
 */
using System;
using System.Windows;
using System.Windows.Media;
namespace ArchiveCatalog
{
  internal static class WpfMatrixHelper
  {
    internal static void TransformRect(ref Rect rect , ref Matrix matrix) {
      if ( rect.IsEmpty )
        return;
      MatrixTypes matrixType = matrix._type;
      if ( matrixType == MatrixTypes.TRANSFORM_IS_IDENTITY )
        return;
      if ( ( matrixType & MatrixTypes.TRANSFORM_IS_SCALING ) != MatrixTypes.TRANSFORM_IS_IDENTITY )
      {
        rect._x *= matrix._m11;
        rect._y *= matrix._m22;
        rect._width *= matrix._m11;
        rect._height *= matrix._m22;
        // A negative scale flips the rect, so the edge is moved back to keep the width positive.
        // Example: x 2, width 3 and m11 -1 give x -2, width -3, then x -5, width 3, covering -5 to
        // -2.
        if ( rect._width < 0.0 )
        {
          rect._x += rect._width;
          rect._width = -rect._width;
        }
        if ( rect._height < 0.0 )
        {
          rect._y += rect._height;
          rect._height = -rect._height;
        }
      }
      // Translation is added after scaling, the same order a point goes through in the matrix.
      if ( ( matrixType & MatrixTypes.TRANSFORM_IS_TRANSLATION ) != MatrixTypes.TRANSFORM_IS_IDENTITY )
      {
        rect._x += matrix._offsetX;
        rect._y += matrix._offsetY;
      }
      // Only TRANSFORM_IS_UNKNOWN goes on to map all four corners.
      if ( matrixType != MatrixTypes.TRANSFORM_IS_UNKNOWN )
        return;
      Point topLeft = matrix.Transform(rect.TopLeft);
      Point topRight = matrix.Transform(rect.TopRight);
      Point bottomRight = matrix.Transform(rect.BottomRight);
      Point bottomLeft = matrix.Transform(rect.BottomLeft);
      // The result is the axis-aligned box around the four mapped corners, so it can be larger
      // than the shape: a unit square turned 45 degrees gives a width and height of about 1.414.
      rect._x = Math.Min(Math.Min(topLeft.X , topRight.X) , Math.Min(bottomRight.X , bottomLeft.X));
      rect._y = Math.Min(Math.Min(topLeft.Y , topRight.Y) , Math.Min(bottomRight.Y , bottomLeft.Y));
      rect._width = Math.Max(Math.Max(topLeft.X , topRight.X) , Math.Max(bottomRight.X , bottomLeft.X)) - rect._x;
      rect._height = Math.Max(Math.Max(topLeft.Y , topRight.Y) , Math.Max(bottomRight.Y , bottomLeft.Y)) - rect._y;
    }

    internal static void MultiplyMatrix(ref Matrix matrix1 , ref Matrix matrix2) {
      // The product is stored in matrix1, so a point mapped by the result goes through matrix1
      // first and then through matrix2.
      MatrixTypes type1 = matrix1._type;
      MatrixTypes type2 = matrix2._type;
      if ( type2 == MatrixTypes.TRANSFORM_IS_IDENTITY )
        return;
      if ( type1 == MatrixTypes.TRANSFORM_IS_IDENTITY )
      {
        matrix1 = matrix2;
      }
      else
      {
        if ( type2 == MatrixTypes.TRANSFORM_IS_TRANSLATION )
        {
          // Adding matrix2's translation leaves matrix1's other terms as they are; an UNKNOWN type
          // stays UNKNOWN, and other types gain the translation flag.
          matrix1._offsetX += matrix2._offsetX;
          matrix1._offsetY += matrix2._offsetY;
          if ( type1 == MatrixTypes.TRANSFORM_IS_UNKNOWN )
            return;
          matrix1._type |= MatrixTypes.TRANSFORM_IS_TRANSLATION;
        }
        else if ( type1 == MatrixTypes.TRANSFORM_IS_TRANSLATION )
        {
          double offsetX = matrix1._offsetX;
          double offsetY = matrix1._offsetY;
          matrix1 = matrix2;
          // matrix1's offset is sent through matrix2, then matrix2's offset is added. Example:
          // offset (1, 0) followed by m11 = m22 = 2 with offset (0, 5) gives (2, 5).
          matrix1._offsetX = offsetX * matrix2._m11 + offsetY * matrix2._m21 + matrix2._offsetX;
          matrix1._offsetY = offsetX * matrix2._m12 + offsetY * matrix2._m22 + matrix2._offsetY;
          if ( type2 == MatrixTypes.TRANSFORM_IS_UNKNOWN )
            matrix1._type = MatrixTypes.TRANSFORM_IS_UNKNOWN;
          else
            matrix1._type = MatrixTypes.TRANSFORM_IS_TRANSLATION | MatrixTypes.TRANSFORM_IS_SCALING;
        }
        else
        {
          // The key puts type1 above the lowest four bits and type2 in them, so each case label
          // stands for one pair of types.
          switch ( (int) type1 << 4 | (int) type2 )
          {
            // Case 34 multiplies only the diagonal terms; case 35 also takes matrix2's offsets
            // unchanged, which is the full product when matrix1's offsets are zero.
            case 34:
              matrix1._m11 *= matrix2._m11;
              matrix1._m22 *= matrix2._m22;
              return;
            case 35:
              matrix1._m11 *= matrix2._m11;
              matrix1._m22 *= matrix2._m22;
              matrix1._offsetX = matrix2._offsetX;
              matrix1._offsetY = matrix2._offsetY;
              matrix1._type = MatrixTypes.TRANSFORM_IS_TRANSLATION | MatrixTypes.TRANSFORM_IS_SCALING;
              return;
            // Case 50 scales matrix1's offsets by matrix2's diagonal; case 51 also adds matrix2's
            // offsets.
            case 50:
              matrix1._m11 *= matrix2._m11;
              matrix1._m22 *= matrix2._m22;
              matrix1._offsetX *= matrix2._m11;
              matrix1._offsetY *= matrix2._m22;
              return;
            case 51:
              matrix1._m11 *= matrix2._m11;
              matrix1._m22 *= matrix2._m22;
              matrix1._offsetX = matrix2._m11 * matrix1._offsetX + matrix2._offsetX;
              matrix1._offsetY = matrix2._m22 * matrix1._offsetY + matrix2._offsetY;
              return;
            case 36:
            case 52:
            case 66:
            case 67:
            case 68:
              // In the general case, the full 2x2 product is formed, with matrix1's offset sent
              // through matrix2's linear terms and matrix2's offset added.
              matrix1 = new Matrix(matrix1._m11 * matrix2._m11 + matrix1._m12 * matrix2._m21 , matrix1._m11 * matrix2._m12 + matrix1._m12 * matrix2._m22 , matrix1._m21 * matrix2._m11 + matrix1._m22 * matrix2._m21 , matrix1._m21 * matrix2._m12 + matrix1._m22 * matrix2._m22 , matrix1._offsetX * matrix2._m11 + matrix1._offsetY * matrix2._m21 + matrix2._offsetX , matrix1._offsetX * matrix2._m12 + matrix1._offsetY * matrix2._m22 + matrix2._offsetY);
              return;
          }
        }
      }
    }

    internal static void TranslateMatrix(ref Matrix matrix , double offsetX , double offsetY) {
      if ( matrix._type == MatrixTypes.TRANSFORM_IS_IDENTITY )
      {
        matrix = new Matrix(1.0 , 0.0 , 0.0 , 1.0 , offsetX , offsetY);
        matrix._type = MatrixTypes.TRANSFORM_IS_TRANSLATION;
      }
      else
      {
        // The new translation goes before the existing transform, so it passes through the linear
        // terms first. Example: m11 = m22 = 2 and offsets 3, 4 add 6 and 8.
        matrix._offsetX += matrix._m11 * offsetX + matrix._m21 * offsetY;
        matrix._offsetY += matrix._m12 * offsetX + matrix._m22 * offsetY;
        if ( matrix._type == MatrixTypes.TRANSFORM_IS_UNKNOWN )
          return;
        matrix._type |= MatrixTypes.TRANSFORM_IS_TRANSLATION;
      }
    }
  }
}
