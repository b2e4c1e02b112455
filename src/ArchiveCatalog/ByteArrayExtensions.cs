/*
 * Converts between byte arrays and RefDataBlock buffers, and compares two buffers byte by byte.
 */
namespace ArchiveCatalog
{
  public static class ByteArrayExtensions
  {
    public static RefDataBlock ToBuffer(this byte[] data) {
      return new ByteBufferAdapter(new Segment<byte>(data));
    }

    public static RefDataBlock ToBuffer(this byte[] data , int offset , int count) {
      return new ByteBufferAdapter(new Segment<byte>(data , offset , count));
    }

    public static byte[] ToByteArray(this RefDataBlock buffer) {
      // Copies Length bytes starting at the buffer's Offset, so the array holds only that block's
      // bytes.
      byte[] numArray = new byte[buffer.Length()];
      System.Buffer.BlockCopy(buffer.Buffer() , buffer.Offset() , numArray , 0 , buffer.Length());
      return numArray;
    }

    public static bool BuffersEqual(this RefDataBlock left , RefDataBlock right) {
      // A null right side counts as unequal, and buffers of different lengths are unequal before
      // any byte is read.
      if ( right == null )
        return false;
      if ( left.Length() != right.Length() )
        return false;
      for ( int i = 0 ; i < left.Length() ; ++i )
      {
        if ( left.bdamwLZLa4(i) != right.bdamwLZLa4(i) )
          return false;
      }
      return true;
    }
  }
}
