/*
 * Manages a small file system on the 8192-byte UFM area of a device reached through SCPI requests.
 * A 16-byte header sits in the top 16 bytes, with 16-byte file descriptors stacked downward
 * beneath it; file data is placed from low addresses up. Scan rebuilds _files from the header and
 * descriptors without reading any content. Read fetches content, and AddFile and RemoveFile edit
 * the list only in memory. Sync then reads any unread files, erases the area, writes the header
 * and descriptors, writes each file, and fires the callback set by RequestSync. All transfers go
 * in 128-byte blocks, each decrypted or encrypted with its own byte offset.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Insight
{
	public class UFMFS
	{
		/// <summary>
		/// Header identity, descriptor identity and descriptor type are checked when reading and
		/// are written back unchanged by WriteHdr and WriteDescr.
		/// </summary>
		private class Constants
		{
			public const int UFM_sz			= 8192;
			public const int hdr_sz			= 16;
			public const int descr_sz		= 16;
			public const UInt32 descr_ident	= 0x1234ABCD;
			public const UInt32 hdr_ident	= 0x9876FEDC;
			public const UInt32 dt			= 0;	// 0: Descr only
		}
		/// <summary>
		/// A file record. Content stays null until Read or SetContent supplies bytes, and Sync uses
		/// a null Content to mean the file must be read before the erase.
		/// </summary>
		private class UFMFSFile : UFMFile
		{
            // Basic elements
			public int Address { get; set; }
			public int Length { get; private set; }
			public Boolean Invalid { get; private set; }
			public UInt32 CRC { get; private set; }
            /// <summary>
            /// A file with a fixed address keeps its Address when AddFile rebuilds the layout;
            /// other files with content may be moved.
            /// </summary>
            public bool FixedAddress { get { return Type == FSFileType.SwitchingConfig; } }
			// Actual Data
			public byte[] Content
			{
				get
				{
					return _content;
				}
			}

			// Constructs
			public UFMFSFile()
				: base(FSFileType.Unknown)
			{
				Address = 0;
				Length = 0;
				Invalid = false;
				CRC = 0;
				_content = null;
			}
			public UFMFSFile(int address, int length, Boolean invalid, FSFileType type, UInt32 crc)
				: base(type)
			{
				Address = address;
				Length = length;
				Invalid = invalid;
				CRC = crc;
				_content = null;
			}
			public UFMFSFile(int address, int length, Boolean invalid, FSFileType type, UInt32 crc, Byte[] array, Boolean written)
				: base(type)
			{
				Address = address;
				Length = length;
				Invalid = invalid;
				CRC = crc;
				_content = array;
			}

			// Base methods
			public bool SetContent(byte[] array, bool check_crc)
			{
				bool retval = false;
				if (array.Length != Length)
				{
					Console.WriteLine("SetContent: array.Length " + array.Length + " != Length " + Length);
					return retval;
				}
				if (check_crc && CalcCRC(array) != CRC)
				{
					Console.WriteLine("SetContent: CRC of array " + CalcCRC(array) + " != CRC " + CRC);
					return retval;
				}
				// When content already exists the bytes are copied into that same array, so
				// holders of Content see the new data.
				if (_content == null)
					_content = array;
				else
					Array.Copy(array, _content, _content.Length);
				retval = true;
				return retval;
			}
			/// <summary>
			/// Unlike SetContent, no checks are made: Length and CRC are recomputed from the new
			/// array, and that is how AddFile gets a valid record from a caller's buffer.
			/// </summary>
			public void ReplaceContent(byte[] array)
			{
				_content = array;
				ContentUpdated();
			}
			public void Invalidate()
			{
				Invalid = true;
			}
			/// <summary>
			/// Sync calls this before writing descriptors so that Length and CRC describe the bytes
			/// that will be written.
			/// </summary>
			public bool ContentUpdated()
			{
				bool retval = false;
				if (_content != null)
				{
					Length = _content.Length;
					CRC = CalcCRC(Content);
					retval = true;
				}
				return retval;
			}
			/// <summary>
			/// A record is valid only when it has content whose CRC and length both match the
			/// stored values; WriteDescr and checked Writes depend on this.
			/// </summary>
			public override Boolean Valid()
			{
				return Content != null && CRC == CalcCRC(Content) && Content.Length == Length;
			}

			// Debug
			public void Print(Boolean dump)
			{
				Console.WriteLine("File: Address: " + Address);
				Console.WriteLine("File:  Length: " + Length);
				Console.WriteLine("File: Invalid: " + (Invalid ? "True" : "False"));
				Console.WriteLine("File:     CRC: " + CRC);
				Console.WriteLine("File:   Valid: " + (Valid() ? "True" : "False"));
				if (dump)
				{
					Console.Write("File: Content: ");
					if (_content == null)
					{
						Console.WriteLine("None.");
						return;
					}
					int i = 0;
					foreach (byte b in _content)
					{
						Console.Write("{0:X} ", b);
						if ((i++ % 16) == 0) Console.WriteLine("");
					}
				}
			}

			// Private methods
			private UInt32 CalcCRC(byte[] data)
			{
				// CRC-32 over the whole array, the same sum used by SetContent, Valid and
				// ContentUpdated.
				Ionic.Crc.CRC32 crc = new Ionic.Crc.CRC32();
				crc.SlurpBlock(data, 0, data.Length);
				return (UInt32) crc.Crc32Result;
			}
			public override int GetLength()
			{
				return Length;
			}
			public override int GetAddress()
			{
				return Address;
			}
		}
		/// <summary>
		/// The connection and device index are passed to every unlock and block request; the index
		/// can be changed later by ChangeIndex.
		/// </summary>
		private SCPI.Connection _conn = null;
		private int _index = -1;
		private List<UFMFSFile> _files;
		/// <summary>
		/// Set by RequestSync and cleared by Sync after it is called once, so it is non-null only
		/// while a sync is pending.
		/// </summary>
		private Action<bool> _end_event_fn;

		/// <summary>
		/// Returns a fresh read-only list holding the same record objects, so callers cannot change
		/// membership but can hand records back to Read or RemoveFile.
		/// </summary>
		public ReadOnlyCollection<UFMFile> Files
		{
			get
			{
				List<UFMFile> tmp = new List<UFMFile>();
				foreach (UFMFSFile f in _files)
				{
					tmp.Add(f);
				}
				return tmp.AsReadOnly();
			}
		}

		public UFMFS(SCPI.Connection conn, int index)
		{
			_conn = conn;
			_index = index;
			_files = new List<UFMFSFile>();
			_end_event_fn = null;
		}
		public void ChangeIndex(int index)
		{
			_index = index;
		}
		// Scans a GD for ufmfs files
		public Boolean Scan(int coap_retries, int coap_tmout_ms)
		{
			// The old list is kept if unlock fails; after this point any failure leaves _files
			// empty.
			if (!LanviVel.CoAP.UnlockGD(_conn, _index, coap_retries, coap_tmout_ms)) return false;

			_files = new List<UFMFSFile>();
			int dt;
			int cnt;
			uint crc;

			// Only descriptor type 0 is understood; any other value aborts the scan.
			if (ReadHeaderInfo(coap_retries, coap_tmout_ms, out dt, out cnt, out crc) == false) goto bail;
			if (dt != Constants.dt)
			{
				Console.WriteLine("Invalid descriptor type: " + dt);
				goto bail;
			}
			byte[] file_and_hdr_buf;
			// The header and descriptors are read as one raw span ending at the top of the area,
			// with no CRC check at this stage.
			if (ReadHeaderAndDescrs(cnt, coap_retries, coap_tmout_ms, out file_and_hdr_buf) == false) goto bail;
			// GetHeaderCRC zeroes the stored CRC field inside buf before summing, matching how
			// WriteHdr computed it.
			if (GetHeaderCRC(file_and_hdr_buf) != crc)
			{
				Console.WriteLine("CRC failed! Calculated crc: " + GetHeaderCRC(file_and_hdr_buf) + ", in header: " + crc);
				goto bail;
			}
			for (int i = 1; i <= cnt; i++)
			{
				UFMFSFile ufmfile;
				// Descriptor 1 sits just below the header and later ones go downward: with cnt 2
				// and a 48-byte buffer, they start at offsets 16 and 0.
				int idx = file_and_hdr_buf.Length - Constants.hdr_sz - i*Constants.descr_sz;
				if (ReadDescr(file_and_hdr_buf, idx, out ufmfile) == false) goto bail;
				_files.Add(ufmfile);
			}
			return true;
		bail:
			_files.Clear();
			return false;
		}
		// Inserts a file into the UFMFS
		// Fails if there is no capacity of space between/before/after exisiting files
		public Boolean AddFile(int length, FSFileType type, Byte[] array)
		{
			// Finds the first free slot and places the file there, so the second AddFile call sees
			// that slot as free and adds it directly.
			int address;
			return GetFreeSpace(length, out address) && AddFile(address, length, type, array);
		}
		public Boolean AddFile(int address, int length, FSFileType type, Byte[] array)
		{
			UFMFSFile toadd = new UFMFSFile(address, length, false, type, 0);
			toadd.ReplaceContent(array);
			// When the requested range overlaps a file or the descriptor area, the whole layout is
			// rebuilt instead of failing at once.
			if (IsFree(address, length))
			{
				_files.Add(toadd);
				return true;
			}
			Console.WriteLine("Attempting to build new FS");
			//Attempt a rebuild of fs for the sake of room temporarily. A file not read yet keeps
			//its address, since Sync reads it from there.
			List<UFMFSFile> fixed_list = _files.FindAll(f => f.FixedAddress || f.Content == null);
			// Fixed-address records and unread records are placed first at their current
			// addresses; only records with content are given new addresses, in list order.
			List<UFMFSFile> unfixed_list=  _files.FindAll(f => !f.FixedAddress && f.Content != null);
			if (toadd.FixedAddress)
				fixed_list.Add(toadd);
			else
				unfixed_list.Add(toadd);
			// A failure puts back the old list and addresses.
			List<UFMFSFile> old_files = _files;
			// Addresses are saved because the unfixed loop moves records before it knows whether
			// every one will fit.
			List<int> old_addresses = _files.ConvertAll(f => f.Address);
			_files = new List<UFMFSFile>();
			// Each IsFree check runs against the partly rebuilt list, so the descriptor reserve
			// grows as records are added.
			foreach (UFMFSFile f in fixed_list)
			{
				if (IsFree(f.Address, f.Length))
				{
					_files.Add(f);
					continue;
				}
				Console.WriteLine("Failed to build new FS fixed at address: " + f.Address + ", length: " + f.Length);
				goto bail;
			}
			foreach (UFMFSFile f in unfixed_list)
			{
				int address2;
				if(GetFreeSpace(f.Length, out address2))
				{
					f.Address = address2;
					_files.Add(f);
					continue;
				}
				//Something went wrong! We can't fit the file!
				Console.WriteLine("Failed to build new FS unfixed file at address: " + f.Address + ", length: " + f.Length);
				goto bail;
			}
			Console.WriteLine("Rebuilt FS OK!");
			return true;
		// On failure the original list object and every address are restored, leaving the file
		// system as it was before the call.
		bail:
			for (int i = 0; i < old_files.Count; i++)
				old_files[i].Address = old_addresses[i];
			_files = old_files;
			return false;
		}
		/// <summary>
		/// Tries address 0 first, then the end of each existing file in list order, returning the
		/// first gap that passes IsFree.
		/// </summary>
		public bool GetFreeSpace(int length, out int address)
		{
			address = 0;
			//Do we have space at the start?
			if (IsFree(address, length))
				return true;
			//Go through each file and see if we have enough free space after it
			foreach (UFMFSFile f in _files)
			{
				address = f.Address + f.Length;
				if((address % 16) > 0)
				{
					Console.WriteLine("Adjust address  " + address);
					// Rounds up to the next multiple of 16, so descriptors can store the address:
					// 100 + 16 = 116, and 116 & 0xfff0 = 112.
					address = (address + 16) & 0xfff0;
					Console.WriteLine("Adjust address is " + address);
				}
				if (IsFree(address, length))
					return true;
			}
			return false;
		}
		//Checks if enough space exists for the file, considers size of headers etc.
		private Boolean IsFree(int address, int length)
		{
			int start = address;
			int end = address + length - 1;
			//Check writing in the headers/descrs
			int maxaddr = Constants.UFM_sz - Constants.hdr_sz - ((_files.Count + 1) * Constants.descr_sz);
			if (end >= maxaddr)
			{
				Console.WriteLine("File overruns headers/descriptors!");
				return false;
			}
			//Go through each file and check it doesn't overlap
			foreach (UFMFSFile f in _files)
			{
				// Two inclusive ranges overlap when each starts no later than the other ends.
				int f_start = f.Address;
				int f_end = f.Address + f.Length - 1;
				//If it does
				if (end >= f_start && start <= f_end)
				{
					Console.WriteLine("Overlapping file!");
					return false;
				}
			}
			return true;
		}
		//Removes a file
		public Boolean RemoveFile(UFMFile f)
		{
			// Only the in-memory list changes; the device is untouched until Sync. A record of
			// another UFMFile type makes the cast throw.
			return _files.Remove((UFMFSFile)f);
		}
		public Boolean RemoveAllFiles()
		{
			_files.Clear();
			return true;
		}
		public Boolean RequestSync(Event.Values ok_evt, string ok_evt_str, Event.Values fail_evt, string fail_evt_str)
		{
			// Only one pending request is kept; a second call returns false and leaves the first
			// callback in place.
			if (_end_event_fn == null)
			{
				_end_event_fn = (x) => { if (x) Event.RaiseEvent(ok_evt, ok_evt_str); else Event.RaiseEvent(fail_evt, fail_evt_str); };
				return true;
			}
			return false;
		}
		public Boolean IsSyncRequested()
		{
			return _end_event_fn != null;
		}
		public Boolean ReadUnread(int coap_retries, int coap_tmout_ms)
		{
			// A transport failure returns false, while a CRC or length mismatch has already marked
			// the record Invalid and the loop carries on.
			foreach (UFMFSFile f in _files)
			{
				if (f.Content == null)
				{
					Console.WriteLine("Reading unread file of type " + f.Type);
					if (!Read(f, coap_retries, coap_tmout_ms))
					{
						Console.WriteLine("Reading of unread file of type " + f.Type + " FAILED!");
						if (!f.Invalid)
							return false;
					}
				}
			}
			return true;
		}
		public Boolean Sync(int coap_retries, int coap_tmout_ms)
		{
			// Every unread file must be read now, because Format erases the data that Read would
			// otherwise fetch.
			foreach (UFMFSFile f in _files)
			{
				if (f.Content == null)
				{
					Console.WriteLine("Reading unread file of type " + f.Type);
					if (!Read(f, coap_retries, coap_tmout_ms))
					{
						Console.WriteLine("Error reading unread file of type " + f.Type);
						if (!f.Invalid)
							goto bail;
					}
				}
			}
			// Erase the UFM
			if (!Format())
			{
				Console.WriteLine("Format failed!");
				goto bail;
			}
			// Invalid records are skipped here and when files are written, but they still get
			// descriptors, with the invalid bit set.
			foreach (UFMFSFile f in _files)
			{
				if (!f.Invalid && !f.ContentUpdated())
				{
					Console.WriteLine("Content update failed!");
					goto bail;
				}
			}
			// Write the header and descriptors
			if (!WriteHeaderAndDescrs(coap_retries, coap_tmout_ms))
			{
				Console.WriteLine("Hdr Descr write failed!");
				goto bail;
			}
			// Files are written after the header and descriptors; each checked Write fails if the
			// content no longer matches its CRC.
			foreach (UFMFSFile f in _files)
			{
				if (!f.Invalid && !Write(f, true, coap_retries, coap_tmout_ms))
				{
					Console.WriteLine("File write failed!");
					goto bail;
				}
			}
			//Fire event
			if (_end_event_fn != null)
			{
				// The callback is cleared after it fires, so a new RequestSync is needed for the
				// next Sync.
				_end_event_fn(true);
				_end_event_fn = null;
			}
			return true;
		bail:
			//Fire event
			if (_end_event_fn != null)
			{
				_end_event_fn(false);
				_end_event_fn = null;
			}
			return false;
		}
		public Boolean Read(UFMFile file, int coap_retries, int coap_tmout_ms)
		{
			UFMFSFile ufmfile = (UFMFSFile)file;
			return Read(ufmfile, true, coap_retries, coap_tmout_ms);
		}
		public bool DumpUFM(int idx, int len,
			int coap_retries, int coap_tmout_ms,
			out byte[] buf)
		{
			return DumpUFM(idx, len, coap_retries, coap_tmout_ms, out buf, false);
		}
		public bool DumpUFM(int idx, int len,
			int coap_retries, int coap_tmout_ms,
			out byte[] buf, bool do_event)
		{
			UFMFSFile ufmfile;
			System.Action<string> update_fn;

			// Progress messages are raised as events only when asked for.
			if (do_event)
			{
				update_fn = (x) => Event.RaiseEvent(
				Event.Values.GDUFMDump_INFO, x);
			} else update_fn = null;

			// The span must end within the 8192-byte area.
			if (idx + len > Constants.UFM_sz)
			{
				Console.WriteLine("DumpUFM: Illegal request, idx "
				+ idx + ", len " + len);
				goto bail;
			}
			ufmfile = new UFMFSFile(idx, len, false,
					FSFileType.Unknown, 0);
			// The read skips the CRC check because the temporary record has no CRC, so any byte
			// range can be dumped.
			if (!Read(ufmfile, false,
					coap_retries, coap_tmout_ms, update_fn))
			{
				Console.WriteLine("Couldn't DumpUFM");
				goto bail;
			}
			buf = ufmfile.Content;
			return true;
		bail:
			buf = null;
			return false;
		}
		public bool WriteUFMDump(string fn, int idx, int len,
			int coap_retries, int coap_tmout_ms)
		{
			if (idx + len > Constants.UFM_sz)
			{
				Console.WriteLine("WriteUFMDump: DumpUFM: Illegal request"
				+ ", idx " + idx + ", len " + len);
				goto bail;
			}
			UFMFSFile ufmfile = new UFMFSFile(idx, len, false,
					FSFileType.Unknown, 0);
			byte[] file_contents;
			// Opening failures are rethrown as FileAccessException instead of returning false.
			try
			{
				using (System.IO.BinaryReader b =
				new System.IO.BinaryReader(new System.IO.FileStream(fn,
				System.IO.FileMode.Open, System.IO.FileAccess.Read)))
				{
                    file_contents = b.ReadBytes(len);
					b.Close();
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message + "\n Cannot open file.");
				throw new FileAccessException(e.Message);
			}
			// A file that is not a whole image is refused (SetContent says why).
			if (!ufmfile.SetContent(file_contents, false))
			{
				// A source shorter than len makes SetContent fail, and this happens before
				// anything is erased.
				goto bail;
			}
			// Erases the whole area, not just idx..idx+len, and only once the source file has been
			// read and accepted.
			if (!Format(coap_retries, coap_tmout_ms))
			{
				Console.WriteLine("WriteUFMDump: Format failed!");
				goto bail;
			}
			Action<string> update_fn = (x) => Event.RaiseEvent(
			Event.Values.GDUFMWriteDump_INFO, x);
			if (!Write(ufmfile, false, coap_retries, coap_tmout_ms,
					update_fn))
			{
				Console.WriteLine("WriteUFMDump: Couldn't WriteUFM");
				goto bail;
			}
			return true;
		bail:
			return false;
		}
		// Privates
		private Boolean Format()
		{
			return LanviVel.CoAP.UnlockGD(_conn, _index) && EraseUFM();
		}
		/// <summary>
		/// These overloads pass retries and timeout through; the overload without parameters relies
		/// on the defaults of UnlockGD and the erase request.
		/// </summary>
		private Boolean Format(int coap_retries, int coap_tmout_ms)
		{
			return LanviVel.CoAP.UnlockGD(_conn, _index, coap_retries, coap_tmout_ms) && EraseUFM(
				coap_retries, coap_tmout_ms);
		}
		private Boolean Read(UFMFSFile file, int coap_retries, int coap_tmout_ms)
		{
			return Read(file, true, coap_retries, coap_tmout_ms);
		}
		private Boolean Read(UFMFSFile file, bool check_crc, int coap_retries, int coap_tmout_ms)
		{
			return Read(file, check_crc, coap_retries, coap_tmout_ms, null);
		}
		private Boolean Read(UFMFSFile file, bool check_crc,
			int coap_retries, int coap_tmout_ms,
			Action<string> update_fn)
		{
			byte[] contents;
			int idx;
			int modulus;
			int file_remaining;
			int offset_input;

			Console.WriteLine("Read:");
			file.Print(true);
			if (!LanviVel.CoAP.UnlockGD(_conn, _index, coap_retries, coap_tmout_ms))
			{
				return false;
			}
			// Block index and offset within the block. For address 200 and length 100, block 1
			// gives bytes 72..127 of its data (56 bytes), then block 2 gives the remaining 44.
			idx = file.Address/128;
			contents = new byte[file.Length];
			file_remaining = file.Length;

			while (file_remaining > 0)
			{
				byte[] tmp;
				if (update_fn != null) {
					string msg = string.Format("{0}, Reading file...",
					(file.Length - file_remaining)*100/file.Length);
					update_fn(msg);
				}
				if (!ReadUFMDataBlock(idx, coap_retries, coap_tmout_ms, out tmp)) return false;
				int lhs_block_idx = idx * 128;
				int offset = (lhs_block_idx < file.Address) ? (file.Address - lhs_block_idx) : 0;
				modulus = Math.Min(128-offset, file_remaining);
				offset_input = file.Length - file_remaining;
				// Each block is decrypted with its starting byte offset, so a block can only be
				// decoded at the offset it was read from.
				Array.Copy(FileEncryption.DecryptData(
						tmp,
						FileEncryption.FileType.Configuration,
						idx*128), offset, contents, offset_input, modulus);

				// Next
				idx++;
				file_remaining -= modulus;
			}
			// A length or CRC mismatch marks the record Invalid, and ReadUnread and Sync rely on
			// that flag to tell it apart from a transport failure.
			if (file.SetContent(contents, check_crc)) return true;
			file.Invalidate();
			return false;
		}
		private Boolean Write(UFMFSFile file, bool check_crc, int coap_retries, int coap_tmout_ms)
		{
			return Write(file, check_crc,
				coap_retries, coap_tmout_ms,
				null);
		}
		private Boolean Write(UFMFSFile file, bool check_crc,
			int coap_retries, int coap_tmout_ms,
			Action<string> update_fn)
		{
			int idx;
			int modulus;
			int file_remaining;
			int offset_input;

			Console.WriteLine("Write:");
			file.Print(true);
			// Header writes and UFM dump writes pass false here because their temporary records
			// carry no CRC.
			if (check_crc && !file.Valid()) return false;
			if (!LanviVel.CoAP.UnlockGD(_conn, _index)) return false;

			idx = file.Address/128;
			file_remaining = file.Length;

			while (file_remaining > 0)
			{
				byte[] cur_block;
				byte[] block;
				if (update_fn != null) {
					string msg = string.Format("{0}, Writing file...",
					(file.Length - file_remaining)*100/file.Length);
					update_fn(msg);
				}
				int lhs_block_idx = idx * 128;
				int offset = (lhs_block_idx < file.Address) ?
					(file.Address - lhs_block_idx) : 0;
				modulus = Math.Min(128-offset, file_remaining);
				offset_input = file.Length - file_remaining;
				// A partial block is read, decrypted, patched and re-encrypted, so neighbouring
				// bytes in the same block keep their data; a full block starts from zeros.
				if (modulus < 128)
				{
					// Read
					byte[] tmp;
					if (!ReadUFMDataBlock(idx, coap_retries, coap_tmout_ms,
						out tmp)) return false;
					cur_block = FileEncryption.DecryptData(tmp,
					FileEncryption.FileType.Configuration, idx*128);
				} else cur_block = new byte[128];
				// The file slice goes into the block at offset; with address 200 this is position
				// 72 of block 1.
				Array.Copy(file.Content, offset_input, cur_block, offset, modulus);
				block = FileEncryption.EncryptData(cur_block,
						FileEncryption.FileType.Configuration,
						idx*128);
				if (!WriteUFMDataBlock(idx, coap_retries, coap_tmout_ms, block)) return false;

				// Next
				idx++;
				file_remaining -= modulus;
			}
			return true;
		}
		// The header/descriptor block is stored at the end of the UFM area.
		// The base block has the header, in the form: u32 ident, u32 descr_type, u8 file_count, ... , u32 crc(last thing written on a update)
		// Following that (descending), are file_count file descriptors (16 bytes ea) of form: u32 ident, u32 address, u16 length, u16 attribs(hi bit=invalid, remainder=ufm file type, u32 crc.
		private Boolean ReadHeaderInfo(int coap_retries, int coap_tmout_ms,
			out int dt, out int cnt, out uint crc)
		{
			byte[] tmp;
			// Block 63 covers bytes 8064..8191, and offset 0x70 within it is byte 8176, where the
			// 16-byte header starts.
			if (!ReadUFMDataBlock(63, coap_retries, coap_tmout_ms, out tmp))
			{
				Console.WriteLine("Failed to read header block");
				goto bail;
			}
			/* growimage.elf with an uninitialized UFM will still have
				allowed you to issue a read above, but we've not found
				a length of /any zero-length/ block that reads back the
				validation ident in the UFM. To check the read was
				valid, we look for ident there and instead of remote
				length info, and then go with it...
			*/
			byte[] hdr = new byte[Constants.hdr_sz];
			Array.Copy(FileEncryption.DecryptData(tmp,
				FileEncryption.FileType.Configuration,
				63*128), 0x70, hdr, 0, Constants.hdr_sz); uint ident = LanviVel.UIntUtils.ReadUInt32Bytes(hdr, 0);
			if (ident != Constants.hdr_ident) {
				Console.WriteLine("Ident invalid! {0:X}", ident);
				goto bail;
			}
			// The descriptor type is read from byte 8, the file count from byte 9 and the header
			// CRC from bytes 12..15.
			dt = (int)hdr[8];
			cnt = (int)hdr[9];
			crc = LanviVel.UIntUtils.ReadUInt32Bytes(hdr, 12);
			return true;
		bail:
			// error vars
			dt = 0;
			cnt = 0;
			crc = 0;
			return false;
		}
		private uint GetHeaderCRC(byte[] buf)
		{
			Ionic.Crc.CRC32 crc = new Ionic.Crc.CRC32();
			// The last four bytes of the span are the header CRC field; they are zeroed in the
			// caller's buffer before summing.
			int crcidx = buf.Length - 4;
			LanviVel.UIntUtils.WriteUInt32Bytes(buf, crcidx, 0);
			crc.SlurpBlock(buf, 0, buf.Length);
			return (UInt32) crc.Crc32Result;
		}
		private Boolean ReadHeaderAndDescrs(int descr_cnt, int coap_retries, int coap_tmout_ms, out byte[] buf)
		{
			int tmp_len = descr_cnt*Constants.descr_sz + Constants.hdr_sz;
			// The span starts below the lowest descriptor and ends at 8192; with 2 descriptors it
			// is 48 bytes starting at 8144.
			int tmp_addr = Constants.UFM_sz - tmp_len;  // Start of the descriptors, the header is last
			return DumpUFM(tmp_addr, tmp_len,
				coap_retries, coap_tmout_ms, out buf);
		}
		private Boolean WriteHeaderAndDescrs(int coap_retries, int coap_tmout_ms)
		{
			byte[] tmp = new byte[_files.Count*Constants.descr_sz + Constants.hdr_sz];
			// The first file's descriptor goes right under the header and each later one 16 bytes
			// lower, matching the order Scan reads them.
			int idx = tmp.Length - Constants.hdr_sz - Constants.descr_sz; // beginning of descrs
			foreach (UFMFSFile f in _files)
			{
				if (!WriteDescr(f, tmp, idx)) return false;
				idx -= Constants.descr_sz;
			}
			// The header must be filled in last because its CRC covers the descriptors already
			// written into tmp.
			if (!WriteHdr(tmp, tmp.Length - Constants.hdr_sz)) return false;
			// The whole header and descriptor block is written like a file placed at the top of
			// the area.
			UFMFSFile hdr_desc = new UFMFSFile(Constants.UFM_sz - tmp.Length, tmp.Length,
				false, FSFileType.Unknown, 0);
			hdr_desc.SetContent(tmp, false);
			if (!Write(hdr_desc, false, coap_retries, coap_tmout_ms))
			{
				Console.WriteLine("Couldn't write header and descrs");
				return false;
			}
			return true;
		}
		private Boolean WriteDescr(UFMFSFile f, byte[] dst, int idx)
		{
			// Refused when the slot is short, when the record is neither marked invalid nor valid,
			// or when its address is not a multiple of 16.
			if (dst == null || dst.Length - idx < Constants.descr_sz
				|| f == null || (!f.Invalid && !f.Valid())
				|| (f.Address & (Constants.descr_sz - 1)) != 0) return false;
			// File type goes in the low 15 bits and the invalid flag in the top bit: type 5 marked
			// invalid gives 0x8005.
			ushort attribs = (ushort)(((ushort)f.Type & 0x7fff) | (f.Invalid ? 0x8000 : 0));
			LanviVel.UIntUtils.WriteUInt32Bytes(dst, idx, Constants.descr_ident);
			LanviVel.UIntUtils.WriteUInt32Bytes(dst, idx+4, (uint)f.Address);
			LanviVel.UIntUtils.WriteUInt16Bytes(dst, idx+8, (ushort)f.Length);
			LanviVel.UIntUtils.WriteUInt16Bytes(dst, idx+10, attribs);
			LanviVel.UIntUtils.WriteUInt32Bytes(dst, idx+12, f.CRC);
			return true;
		}
		private Boolean WriteHdr(byte[] dst, int idx)
		{
			// The CRC field is zeroed first, then CRC-32 runs over the whole buffer, descriptors
			// included, and the result is stored at idx+12. GetHeaderCRC does the same when
			// checking.
			if (dst == null || dst.Length < Constants.hdr_sz) return false;
			LanviVel.UIntUtils.WriteUInt32Bytes(dst, idx, Constants.hdr_ident);
			LanviVel.UIntUtils.WriteUInt32Bytes(dst, idx+4, Constants.dt); //Lazy - only descr type atm
			dst[idx+8] = 0; //At present all descr types are 0
			dst[idx+9] = (byte)_files.Count;
			LanviVel.UIntUtils.WriteUInt16Bytes(dst, idx+10, 0); //As above
			LanviVel.UIntUtils.WriteUInt32Bytes(dst, idx+12, 0); //Will be CRC once file written - update this on write
			// Calc hdr block CRC
			Ionic.Crc.CRC32 crc = new Ionic.Crc.CRC32();
			crc.SlurpBlock(dst, 0, dst.Length);
			LanviVel.UIntUtils.WriteUInt32Bytes(dst, idx+12, (uint)crc.Crc32Result);
			return true;
		}
		private bool ReadDescr(byte[] buf, int idx, out UFMFSFile f)
		{
			uint ident;
			uint address;
			uint crc;
			ushort length;
			ushort attribs;
			bool invalid;
			FSFileType type;

			if (buf.Length - idx < Constants.descr_sz)
			{
				Console.WriteLine("Invalid descriptor length, bytes left in buf = "
					+ (buf.Length - idx));
				goto bail;
			}
			ident = LanviVel.UIntUtils.ReadUInt32Bytes(buf, idx);
			if (ident != Constants.descr_ident)
			{
				Console.WriteLine("Invalid descriptor ident: {0:X}", ident);
				goto bail;
			}
			address = LanviVel.UIntUtils.ReadUInt32Bytes(buf, 4+idx);
			length = LanviVel.UIntUtils.ReadUInt16Bytes(buf, 8+idx);
			attribs = LanviVel.UIntUtils.ReadUInt16Bytes(buf, 10+idx);
			crc = LanviVel.UIntUtils.ReadUInt32Bytes(buf, 12+idx);
			// The high bit marks the record invalid, and the other 15 bits give its type.
			invalid = ((attribs & 0x8000) > 0);
			type = (FSFileType)(attribs & 0x7fff);
			f = new UFMFSFile((int)address, (int)length, invalid, type, crc);
			return true;
		bail:
			f = null;
			return false;
		}
		private bool ReadUFMDataBlock(int idx, int retries, int tmout_ms, out byte[] data)
		{
			// One request moves exactly one 128-byte block at block index idx.
			SCPI.Request req = new SCPI.GetImageDataRequest(_conn, _index,
				3, idx, 128, retries, tmout_ms);
			SCPI.GetImageDataRequestResult res = (SCPI.GetImageDataRequestResult)req.Do();
			data = req.Succeeded ? res.Data : null;
			return req.Succeeded;
		}
		private bool WriteUFMDataBlock(int idx, int coap_retries, int coap_tmout_ms, byte[] data)
		{
			SCPI.Request req = new SCPI.PutImageDataRequest(_conn, _index, 3,
				data, idx, coap_retries, coap_tmout_ms);
			SCPI.PutCoAPRequestResult res = (SCPI.PutCoAPRequestResult)req.Do();
			// A write counts only when the request succeeds and the reply code is 204.
			return req.Succeeded && (res.ReturnCode == 204);
		}
		private bool EraseUFM()
		{
			// Erases the whole area; there is no range form.
			SCPI.Request req = new SCPI.EraseImageRequest(_conn, _index, 3);
			req.Do();
			return req.Succeeded;
		}
		private bool EraseUFM(int coap_retries, int coap_tmout_ms)
		{
			SCPI.Request req = new SCPI.EraseImageRequest(_conn, _index, 3,
				coap_retries, coap_tmout_ms);
			req.Do();
			return req.Succeeded;
		}
	}
}
