/*
 * Reads and writes TIFF images through one Tif instance held in a field, and exposes that
 * instance's tag values as int, double or string. Loading replaces the held Tif with one filled
 * from the file, so tag getters called afterward read the loaded file's tags. Tag setters stage
 * values on the held Tif, and the next SaveFile writes them together with the pixels. A save
 * computes the strip data, then writes the pixels, the directory and the header, and finally
 * closes the stream and drops the instance.
 */
using System;
using System.Collections.Generic;

namespace BelteVik.Helper.Common
{
    /// <summary>
    /// Wraps a single Tif instance. Tag setters act on that instance, and every save replaces it
    /// with null once it finishes; the next tag setter or getter then starts a new one.
    /// </summary>
    public class TifFile
    {
        /// <summary>
        /// The tag methods read this through the Tif property, while the constructor and the load
        /// and save methods use the field directly.
        /// </summary>
        private Tif _tif;
        public string Pathname { get; protected set; }

        /// <summary>
        /// Creates a fresh Tif without tags when the field is null, so the tag methods get an
        /// instance even after a save has cleared the field.
        /// </summary>
        protected virtual Tif Tif
        {
            get { if (_tif == null) _tif = new Tif(); return _tif; }
        }

        public TifFile()
        {
            _tif = new Tif();
        }

        public void SetImageBitDepth(int bitPerPixel)
        {
            this.Tif.ImageBitDepth = bitPerPixel;
        }

        public void SetBitDepth(int bitdepth)
        {
            this.Tif.BitDepth = bitdepth;
        }

        /// <summary>
        /// Returns Int32.MaxValue as a sentinel when the tag is absent or Convert.ToInt32 throws,
        /// for example on a non-numeric string or a value above Int32.MaxValue, so a stored
        /// 2147483647 looks the same as a missing tag.
        /// </summary>
        public int TagValueAsInt(Tif.TagNum tagNum)
        {
            int valInt = Int32.MaxValue;
            object val;
            if (this.Tif.ValuesByTag.TryGetValue(tagNum, out val))
            {
                try
                {
                    valInt = Convert.ToInt32(val);
                }
                catch { }
            }

            return valInt;
        }

        public void SetTagValueAsInt(Tif.TagNum tagNum, int val)
        {
            this.Tif.SetTagValueAsInt(tagNum, val);
        }

        /// <summary>
        /// A missing or unconvertible tag yields Int32.MaxValue widened to 2147483647.0, the same
        /// sentinel as TagValueAsInt rather than double.MaxValue.
        /// </summary>
        public double TagValueAsDouble(Tif.TagNum tagNum)
        {
            double valDouble = Int32.MaxValue;
            object val;
            if (this.Tif.ValuesByTag.TryGetValue(tagNum, out val))
            {
                try
                {
                    valDouble = Convert.ToDouble(val);
                }
                catch { }
            }

            return valDouble;
        }

        public void SetTagValueAsDouble(Tif.TagNum tagNum, double val)
        {
            this.Tif.SetTagValueAsDouble(tagNum, val);
        }
        /// <summary>
        /// A missing tag gives an empty string, and trailing NUL characters such as those ending
        /// TIFF ASCII fields are removed, so "ABC\0\0" becomes "ABC".
        /// </summary>
        public string TagValueAsString(Tif.TagNum tagNum)
        {
            string valString = "";
            object val;
            if (this.Tif.ValuesByTag.TryGetValue(tagNum, out val))
            {
                try
                {
                    valString = Convert.ToString(val);
                }
                catch { }
            }

            return valString.TrimEnd((char)0);
        }
        public void SetTagValueAsString(Tif.TagNum tagNum, string val)
        {
            this.Tif.SetTagValueAsString(tagNum, val);
        }
        /// <summary>
        /// Pathname changes even when loading fails. On failure the method returns false, width and
        /// height stay 0, and the image reference is left as passed. Width and height come from the
        /// Tif after its directory is read, not from the 1000 values passed to Setup.
        /// </summary>
        public bool LoadFile(ref ushort[] image, string pathname, out int width, out int height)
        {
            this.Pathname = pathname;
            width = 0;
            height = 0;
            try
            {
                System.IO.Stream stream = new System.IO.FileStream(pathname, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                // Replaces the held Tif before reading, so after a load the tag getters and the
                // next save see this file's tags. If opening the stream throws, the previous
                // instance is kept.
                this._tif = new Tif();
                this._tif.Setup(image, 1000, 1000, stream);
                this._tif.ImageFileHeaderRead();
                this._tif.ImageFileDirectoryRead();

                image = this._tif._imgData;
                width = this._tif.Width;
                height = this._tif.Height;
            }
            catch
            {
                return false;
            }
            // Close failures are ignored because the data has already been read, so the method
            // still returns true.
            try
            {
                this._tif.Close();
            }
            catch { }
            return true;
        }
        /// <summary>
        /// Follows the same load sequence as the other overload and also hands back the tag
        /// dictionary. When loading fails, tifValues is an empty dictionary rather than null.
        /// </summary>
        public bool LoadFile(ref ushort[] image, string pathname, out int width, out int height, out Dictionary<Tif.TagNum, object> tifValues)
        {
            this.Pathname = pathname;
            width = 0;
            height = 0;
            tifValues = new Dictionary<Tif.TagNum, object>();
            try
            {
                System.IO.Stream stream = new System.IO.FileStream(pathname, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                this._tif = new Tif();
                this._tif.Setup(image, 1000, 1000, stream);
                this._tif.ImageFileHeaderRead();
                this._tif.ImageFileDirectoryRead();

                image = this._tif._imgData;
                width = this._tif.Width;
                height = this._tif.Height;
                tifValues = this._tif.ValuesByTag;
            }
            catch
            {
                return false;
            }
            try
            {
                this._tif.Close();
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Parameters come in height, width order, but Setup takes width, then height. A null image
        /// or a null or empty path returns false before anything is touched. Other errors propagate
        /// to the caller, yet the finally block still closes and clears the Tif.
        /// </summary>
        public bool SaveFile(ref byte[] image, int height, int width, string pathname)
        {
            if (image == null || string.IsNullOrEmpty(pathname))
            {
                return false;
            }

            // DirectoryInfo built from the file path has the containing folder as Parent, which is
            // created when missing; for out\a\img.tif this creates out\a.
            System.IO.DirectoryInfo dirInfo = new System.IO.DirectoryInfo(pathname);
            if (System.IO.Directory.Exists(dirInfo.Parent.FullName) == false)
            {
                System.IO.Directory.CreateDirectory(dirInfo.Parent.FullName);
            }
            this.Pathname = pathname;

            try
            {
                // FileMode.Create truncates any existing file at the path.
                System.IO.Stream stream = new System.IO.FileStream(pathname, System.IO.FileMode.Create);
                // Reuses the Tif holding tags set through the SetTagValueAs methods. After an
                // earlier save with no tag set since it is null, so a new Tif without tags is created.
                if (_tif == null)
                    _tif = new Tif();

                _tif.Setup(image, width, height, stream);

                uint[] stripOffsets, stripByteCounts;
                // CreateTagData yields the strip offsets and byte counts that ImageFileDataWrite
                // consumes. The directory follows, and the header is written last.
                _tif.CreateTagData(out stripOffsets, out stripByteCounts);
                _tif.ImageFileDataWrite(stripOffsets, stripByteCounts);
                _tif.ImageFileDirectoryWrite(true);
                // The TIFF little-endian ("II") byte-order mark.
                _tif.ImageFileHeaderWrite(Tif.ImageFileHeader.BYTE_ORDER_LITTLE_ENDIAN);
                return true;
            }
            catch
            {
                throw;
            }
            finally
            {
                if(_tif != null)
                {
                    try
                    {
                        _tif.Close();
                    }
                    catch
                    {
                    }
                    _tif = null;
                }
            }
        }
        /// <summary>
        /// Runs the same sequence as the byte overload for 16-bit pixel arrays, but returns success
        /// after the finally block rather than inside the try.
        /// </summary>
        public bool SaveFile(ref ushort[] image, int height, int width, string pathname)
        {
            if (image == null || string.IsNullOrEmpty(pathname))
            {
                return false;
            }

            System.IO.DirectoryInfo dirInfo = new System.IO.DirectoryInfo(pathname);
            if (System.IO.Directory.Exists(dirInfo.Parent.FullName) == false)
            {
                System.IO.Directory.CreateDirectory(dirInfo.Parent.FullName);
            }
            this.Pathname = pathname;

            try
            {
                System.IO.Stream stream = new System.IO.FileStream(pathname, System.IO.FileMode.Create);
                if (_tif == null)
                    _tif = new Tif();
                _tif.Setup(image, width, height, stream);

                uint[] stripOffsets, stripByteCounts;
                _tif.CreateTagData(out stripOffsets, out stripByteCounts);
                _tif.ImageFileDataWrite(stripOffsets, stripByteCounts);
                _tif.ImageFileDirectoryWrite(true);
                _tif.ImageFileHeaderWrite(Tif.ImageFileHeader.BYTE_ORDER_LITTLE_ENDIAN);
            }
            catch
            {
                throw;
            }
            finally
            {
                if (_tif != null)
                {
                    try
                    {
                        _tif.Close();
                    }
                    catch
                    {
                    }                   
                    _tif = null;
                }
            }
            return true;
        }
    }
}
