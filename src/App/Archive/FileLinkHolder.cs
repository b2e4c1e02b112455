/*
 * Plain holder pairing an Index value with an ArchiveFile link through public fields.
 */
namespace App.Archive
{
    class FileLinkHolder
    {


        public JJeTZ9MwTWdj3ZLYQRJ Index;

		public ArchiveFile Link;

		public FileLinkHolder()
		{

		}

}
}
