using System;
using System.Collections.Generic;
using System.Device.Location;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;

namespace MediaMetadata
{
  public class Mp4Video : BaseMedia
  {
    #region Members
    public const int SIZE = 2097152;

    private bool disposed;
    private long m_uuidsOffset;
    private Atom m_ftyp;
    private Atom m_uuid;
    private Atom m_mdat;
    private Atom m_moov;
    private Atom m_mvhd;
    private Atom m_udta;

    public Guid GDR1uuid = new Guid("5ca708fb-328e-4205-a861-650eca0a9596");
    private List<AtomLabel> m_topAtoms = new List<AtomLabel>();
    private Dictionary<Guid, Atom> m_knownUuid = new Dictionary<Guid, Atom>();
    private DateTime m_cameraFirstReleaseTime = new DateTime(2013, 9, 18, 13, 10, 57, DateTimeKind.Utc);
    #endregion

    #region Constructor
    public Mp4Video(string filePath) : base(filePath)
    {
      m_uuidsOffset = m_fileStream.Length;

      // Initialize members
      if (!initialize())
      {
        // initialization failed eg. non-compatible file

        // Saving locations could corrupt the media file?
        throw new ArgumentException("Video file is INCOMPATIBLE!", "filePath: " + filePath);
      }
    }
    #endregion

    #region Operations for geospatial information

    public override GeoCoordinate GetGPSLocation()
    {
      GeoCoordinate location = new GeoCoordinate();

      Atom GPSInfoAtom = m_udta.GetSubAtom(AtomId._cxyz);
      if (GPSInfoAtom != null)
      {
        Dictionary<AtomId, double> content = (Dictionary<AtomId, double>)GPSInfoAtom.GetContent();
        location.Latitude = content[AtomId.geox];
        location.Longitude = content[AtomId.geoy];
        location.Altitude = content[AtomId.geoz];
      }
      else
      {
        location = null;
      }
      return location;
    }

    public override bool SetGPSLocation(GeoCoordinate geoCoordinate = null)
    {
      if (null == geoCoordinate)
      {
        // Get GPS information from Location service
        geoCoordinate = getLocationProperty();
      }

      return SetGPSLocation(geoCoordinate.Latitude,
                            geoCoordinate.Longitude,
                            geoCoordinate.Altitude);
    }

    public override bool SetGPSLocation(double latitude, double longitude, double altitude)
    {
      // Try to get GPS information Atom
      Atom GPSInfoAtom = m_udta.GetSubAtom(AtomId._cxyz);
      bool replace = false;

      if (null == GPSInfoAtom)
      {
        // GPSInfoAtom doesn't exist
        GPSInfoAtom = new Atom(AtomId._cxyz, null);
        replace = true;
      }

      // Add coordinates
      var content = new Dictionary<string, object>
            {                       
                {"latitude", latitude},
                {"longitude", longitude},
                {"altitude", altitude},
            };
      if (!GPSInfoAtom.SetContent(content))
      {
        return false;
      }

      if (AutoTimeStamp)
      {
        // set modification time
        setDateTime(TimeStampType.Modification, DateTime.UtcNow);
      }

      if (!replace && m_udta.Size > 8)
      {
        return m_udta.SetSubAtom(GPSInfoAtom) && m_moov.SetSubAtom(m_udta);
      }
      else
      {
        return m_udta.AddSubAtom(GPSInfoAtom);
      }
    }
    #endregion

    #region Operations for time stamps

    public override Dictionary<TimeStampType, DateTime> GetTimeStamps()
    {
      Dictionary<TimeStampType, DateTime> result = (Dictionary<TimeStampType, DateTime>)m_mvhd.GetContent();
      Dictionary<TimeStampType, DateTime> compensated = new Dictionary<TimeStampType, DateTime>();

      foreach (KeyValuePair<TimeStampType, DateTime> timestamp in result)
      {
        if (needTimeCompensation(timestamp.Value))
        {
          DateTime compensatedTime = timestamp.Value + TimeZoneInfo.Local.BaseUtcOffset;
          compensated.Add(timestamp.Key, compensatedTime);
        }
        else
        {
          // A stamp that needs no compensation is returned as it is, beside the compensated ones.
          compensated.Add(timestamp.Key, timestamp.Value);
        }
      }
      if (compensated.Count > 0)
      {
        return compensated;
      }
      else
      {
        return result;
      }
    }

    public override bool SetTimeStamps(TimeStampType timeStampType, DateTime dateTime = default(DateTime))
    {
      if (dateTime.Kind.Equals(DateTimeKind.Local))
      {
        dateTime = dateTime.ToUniversalTime();
      }

      if (dateTime.Equals(DateTime.MinValue))
      {
        dateTime = DateTime.UtcNow;
      }
      else if (dateTime.CompareTo(Atom.DateTime_1904) < 0)
      {
        dateTime = Atom.DateTime_1904;
      }

      if (needTimeCompensation(dateTime))
      {
        dateTime = dateTime - TimeZoneInfo.Local.BaseUtcOffset;
      }
      return setDateTime(timeStampType, dateTime);
    }

    public bool IsTimeStampValid(DateTime dateTime)
    {
      return (dateTime.CompareTo(Atom.DateTime_1904) > 0);
    }
    #endregion

    // Operations for application
    #region application

    /// <summary>
    /// Get name of application tag causing last modification
    /// </summary>
    /// <returns>Dictionary is consists of name, version and guid</returns>
    public Dictionary<AtomId, object> GetApplicationInfo()
    {
      Dictionary<AtomId, object> content = new Dictionary<AtomId, object>();

      Atom appAtom = m_udta.GetSubAtom(AtomId.app_);
      if (appAtom != null)
      {
        content = (Dictionary<AtomId, object>)appAtom.GetContent();
      }
      else
      {
        content = null;
      }
      return content;
    }

    public bool SetApplicationInfo(string applicationName, System.Version version, Guid guid)
    {
      return SetApplicationInfo(applicationName, version.ToString(), guid.ToString());
    }

    public bool SetApplicationInfo(string appName, string version, string guid)
    {
      Atom appAtom = m_udta.GetSubAtom(AtomId.app_);
      bool replace = false;

      if (null == appAtom)
      {
        // App atom doesn't exist
        appAtom = new Atom(AtomId.app_, null);
        replace = true;
      }

      // Create application information
      var content = new Dictionary<string, object>
            { 
                {"appName", appName},
                {"version", version},
                {"guid", guid},
            };
      if (!appAtom.SetContent(content))
      {
        return false;
      }

      if (AutoTimeStamp)
      {
        // set modification time
        setDateTime(TimeStampType.Modification, DateTime.UtcNow);
      }

      // Add or set information
      if (replace)
      {
        return m_udta.AddSubAtom(appAtom);
      }
      else
      {
        return m_udta.SetSubAtom(appAtom) && m_moov.SetSubAtom(m_udta);
      }
    }


    #endregion

    #region Get and set 'top' and 'uuid' atoms

    /// <summary>
    /// Get the content of any Atom. This function uses AtomID
    /// When udta sub atom, use, for example, 'app_' as id
    /// </summary>
    /// <param name="id">Atom Id of the atom</param> 
    /// <returns>Content in standard Type</returns>
    public object GetMetadata(AtomId id)
    {
      object content = null;

      // Get it from udta
      Atom atom = m_udta.GetSubAtom(id);
      if (atom != null)
      {
        content = atom.GetContent();
      }

      return content;
    }

    public bool SetMetadata(AtomId id, Object message)
    {
      // try to found the atom
      Atom tempAtom = m_udta.GetSubAtom(id);
      bool result = false;
      if (tempAtom == null)
      {
        tempAtom = new Atom(id, message);
        result = m_udta.AddSubAtom(tempAtom);
      }
      else
      {
        result = m_udta.SetSubAtom(tempAtom, message);
      }
      if (result && AutoTimeStamp)
      {
        // set modification time
        setDateTime(TimeStampType.Modification, DateTime.UtcNow);
      }
      return result;
    }

    public object GetUuid(Guid uuid)
    {
      object input = null;

      // Search also from known Uuids (eg. SMS, MMS messages)
      if (m_knownUuid != null && m_knownUuid.ContainsKey(uuid))
      {
        input = m_knownUuid[uuid].GetContent();
      }
      // Otherwise, search from media specific UUID
      else if (m_uuid != null && uuid.Equals(m_uuid.GetUuid()))
      {
        input = m_uuid.GetContent();
      }

      return input;
    }

    public bool SetUuid(Guid uuid, object content)
    {
      if (uuid.Equals(GDR1uuid) || uuid.Equals(Guid.Empty))
      {
        // Cannot write GDR1uuid or empty uuid
        return false;
      }

      Dictionary<string, object> ordinaryMessage = new Dictionary<string, object>
            {
                { "content", content },
            };

      // add to dictionary, if not known uuid
      if (null == m_knownUuid || (null != m_knownUuid && !m_knownUuid.ContainsKey(uuid)))
      {
        Atom tempAtom = new Atom(AtomId.uuid, uuid);
        tempAtom.SetContent(ordinaryMessage);
        m_knownUuid.Add(uuid, tempAtom);
      }
      // modify, if known uuid
      else if (m_knownUuid.ContainsKey(uuid))
      {
        m_knownUuid[uuid].SetContent(ordinaryMessage);
      }
      return true;
    }
    #endregion

    #region Manage file content

    public override bool WriteStream(string videoPath = "")
    {
      // If we are trying to overwrite current media file
      if (m_filePath.Equals(videoPath) || string.IsNullOrEmpty(videoPath))
      {
        return saveDown();
      }

      // Otherwise, write to a new file
      FileStream fs;
      int explicitIncrement;
      byte[] buffer;

      try
      {
        fs = System.IO.File.Create(videoPath);

        explicitIncrement = 0;
        // Write Top Atoms to File Stream
        foreach (AtomLabel label in m_topAtoms)
        {
          long left = label.Size;
          m_fileStream.Seek(label.Offset, System.IO.SeekOrigin.Begin);
          do
          {
            buffer = new byte[Math.Min(SIZE, left)];
            if (label.Id == AtomId.moov)
            {
              explicitIncrement = (int)(m_moov.Size - label.Size);
              buffer = m_moov.Box;
            }
            else
            {
              m_fileStream.Read(buffer, 0, buffer.Length);
            }

            fs.Write(buffer, 0, buffer.Length);
          } while ((left -= SIZE) > 0);
        }

        // Update UUIDs
        if (null != m_knownUuid && uuidsEndFile)
        {
          fs.Seek(m_uuidsOffset + explicitIncrement, SeekOrigin.Begin);
          foreach (KeyValuePair<Guid, Atom> uuid in m_knownUuid)
          {
            fs.Write(uuid.Value.Box, 0, uuid.Value.Box.Length);
          }
          // Set correct length
          fs.SetLength(fs.Position);
        }

        fs.Flush();

        // Set explicit sizes for only for macro atoms
        setExplicitSize(fs);

        fs.Dispose();
      }
      // save has failed - unrecoverable.
      catch (Exception)
      {
        return false;
      }

      return true;
    }

    public override async Task<bool> WriteStreamAsync(string videoPath = "")
    {
      // If we are trying to overwrite current media file
      if (m_filePath.Equals(videoPath) || string.IsNullOrEmpty(videoPath))
      {
        return await saveDownAsync();
      }

      // Otherwise, write to a new file
      FileStream fs;
      int explicitIncrement;
      byte[] buffer;

      try
      {
        // Open a stream for module auxiliary to write
        fs = System.IO.File.Create(videoPath);

        explicitIncrement = 0;
        // Write Top Atoms to File Stream
        foreach (AtomLabel label in m_topAtoms)
        {
          long left = label.Size;
          m_fileStream.Seek(label.Offset, System.IO.SeekOrigin.Begin);
          do
          {
            buffer = new byte[Math.Min(SIZE, left)];

            // Copy New Moov Atom
            if (label.Id == AtomId.moov)
            {
              explicitIncrement = (int)(m_moov.Size - label.Size);
              buffer = m_moov.Box;
            }
            else
            {
              await m_fileStream.ReadAsync(buffer, 0, buffer.Length);
            }

            await fs.WriteAsync(buffer, 0, buffer.Length);
          } while ((left -= SIZE) > 0);
        }

        // Update UUID
        if (null != m_knownUuid && uuidsEndFile)
        {
          fs.Seek(m_uuidsOffset + explicitIncrement, SeekOrigin.Begin);
          foreach (KeyValuePair<Guid, Atom> uuid in m_knownUuid)
          {
            await fs.WriteAsync(uuid.Value.Box, 0, uuid.Value.Box.Length);
          }
          // Set correct length
          fs.SetLength(fs.Position);
        }

        await fs.FlushAsync();

        // Set explicit sizes for only for macro atoms
        await setExplicitSizeAsync(fs);

        // Close intermediate stream
        fs.Dispose();
        fs.Close();
      }
      // Save has failed - unrecoverable.
      catch (Exception)
      {
        return false;
      }

      return true;
    }

    protected override void Dispose(bool disposing)
    {
      if (disposed)
      {
        return;
      }

      if (m_topAtoms != null)
      {
        m_topAtoms.Clear();
        m_topAtoms = null;
      }
      if (m_knownUuid != null)
      {
        m_knownUuid.Clear();
        m_knownUuid = null;
      }

      disposed = true;

      base.Dispose(disposing);
    }
    #endregion

    #region Private methods

    private bool initialize()
    {
      if (!Filetype.Equals(FileType.MP42) &&
          !Filetype.Equals(FileType.M4A) &&
          !Filetype.Equals(FileType._3G2A) &&
          !Filetype.Equals(FileType._3GP4) &&
          !Filetype.Equals(FileType._3GP5) &&
          !Filetype.Equals(FileType._3GR6) &&
          !Filetype.Equals(FileType._3GS6) &&
          !Filetype.Equals(FileType.DBY1) &&
          !Filetype.Equals(FileType.ISOM) &&
          !Filetype.Equals(FileType.QT))
      {
        return false;
      }

      AtomLabel tempLabel = null;

      m_topAtoms = getTopAtoms(m_fileStream);

      // ftyp - Content Type Atom
      tempLabel = m_topAtoms.Find(x => x.Id == AtomId.ftyp);
      if (null == tempLabel)
      {
        return false;
      }
      m_ftyp = loadAtom(tempLabel, true);
      if (null == m_ftyp || null == m_ftyp.Box)
      {
        return false;
      }

      // uuid - General extension, not mandatory
      List<AtomLabel> tempLabels = m_topAtoms.FindAll(lab => lab.Id == AtomId.uuid);
      if (null != tempLabels)
      {

        bool firstIncomming = true;
        foreach (AtomLabel label in tempLabels)
        {
          Atom tmp = loadAtom(label, true);
          Guid tmpId = tmp.GetUuid();
          // GDR1 uuid,
          // *** handled separately
          if (GDR1uuid.Equals(tmpId))
          {
            m_uuid = tmp;
          }
          // others
          else
          {
            m_knownUuid.Add(tmpId, tmp);
            if (firstIncomming)
            {
              firstIncomming = false;
              // remember where the first of these uuid atoms starts
              m_uuidsOffset = label.Offset;
            }
          }
        }
      }

      // mdat - Media Data Atom
      tempLabel = m_topAtoms.Find(x => x.Id == AtomId.mdat);
      if (null != tempLabel && tempLabel.Size >= 2)
      {
        m_mdat = loadAtom(tempLabel, false);
      }

      // moov - Media Metadata Atom
      tempLabel = m_topAtoms.Find(x => x.Id == AtomId.moov);
      if (null != tempLabel)
      {
        m_moov = loadAtom(tempLabel, true);
        if ((tempLabel.Offset + m_moov.Size) > m_fileStream.Length)
        {
          return false;
        }
      }
      else
      {
        // moov-atom does not exist.. create it.
        m_moov = new Atom(AtomId.moov, null);
      }

      // mvhd - Movie header (TimeStamp)
      m_mvhd = m_moov.GetSubAtom(AtomId.mvhd);
      if (null == m_mvhd)
      {
        // mvhd does not exist.. create it.
        m_mvhd = new Atom(AtomId.mvhd, null);
      }

      // udta - User data
      m_udta = m_moov.GetSubAtom(AtomId.udta);
      if (null == m_udta)
      {
        // udta not found.. create it.
        m_udta = new Atom(AtomId.udta, m_moov);
      }

      return true;
    }

    /// <summary>
    /// Set explicit size for macro Atoms
    /// When file grows over 4Gb, some writing program fail on file size detection
    /// </summary>
    private int setExplicitSize(FileStream fileStream)
    {
      byte[] buffer = new byte[8];
      int countOfChanges = 0;

      // Addition if moov Atom expands over old size
      int explicitIncrement = 0;
      Atom tempAtom;
      byte[] size;
      foreach (AtomLabel label in m_topAtoms)
      {
        fileStream.Seek(label.Offset + explicitIncrement, SeekOrigin.Begin);
        fileStream.Read(buffer, 0, buffer.Length);
        tempAtom = new Atom(buffer);
        if (tempAtom.Id.Equals(AtomId.moov))
        {
          explicitIncrement = (int)(tempAtom.Size - label.Size);
          continue;
        }
        // Update UUIDs
        else if (tempAtom.Id.Equals(AtomId.uuid))
        {
          continue;
        }
        else if (tempAtom.Size == label.Size || tempAtom.Size == 1)
        {
          continue;
        }
        ++countOfChanges;

        size = BitConverter.GetBytes(label.Size);
        Array.Reverse(size);
        Array.Copy(size, 0, buffer, 0, 4);

        fileStream.Seek(label.Offset + explicitIncrement, SeekOrigin.Begin);
        fileStream.Write(buffer, 0, buffer.Length);
      }
      fileStream.Flush();

      return countOfChanges;
    }

    async
    private Task<int> setExplicitSizeAsync(FileStream fileStream)
    {
      byte[] buffer = new byte[8];
      int countOfChanges = 0;

      // Addition if moov Atom expands over old size
      int explicitIncrement = 0;
      Atom tempAtom;
      byte[] size;
      foreach (AtomLabel label in m_topAtoms)
      {
        fileStream.Seek(label.Offset + explicitIncrement, SeekOrigin.Begin);
        await fileStream.ReadAsync(buffer, 0, buffer.Length);
        tempAtom = new Atom(buffer);
        if (tempAtom.Id.Equals(AtomId.moov))
        {
          explicitIncrement = (int)(tempAtom.Size - label.Size);
          continue;
        }
        // Update UUIDs
        else if (tempAtom.Id.Equals(AtomId.uuid))
        {
          continue;
        }
        else if (tempAtom.Size == label.Size || tempAtom.Size == 1)
        {
          continue;
        }
        ++countOfChanges;

        size = BitConverter.GetBytes(label.Size);
        Array.Reverse(size);
        Array.Copy(size, 0, buffer, 0, 4);

        fileStream.Seek(label.Offset + explicitIncrement, SeekOrigin.Begin);
        await fileStream.WriteAsync(buffer, 0, buffer.Length);
      }
      await fileStream.FlushAsync();

      return countOfChanges;
    }

    async
    private Task<bool> saveUp()
    {
      // Small modifications on moov atom
      // Need only make room for allocation
      // Or copy to end of file to allow expansion
      // (From here we don't need to recover older version)

      try
      {
        m_fileStream.Dispose();
        m_fileStream.Close();
        FileStream fs = System.IO.File.Open(this.m_filePath, FileMode.Open);

        bool copy = false;
        long outOffset = 0;
        uint outMoovSize = 0;
        long inOffset = 0;
        long offset = 0;
        byte[] buffer;
        Atom tempAtom;
        foreach (AtomLabel label in m_topAtoms)
        {
          if (label.Id == AtomId.moov)
          {
            copy = true;
            outMoovSize = label.Size;
            outOffset = label.Offset;
            continue;
          }

          if (!copy)
          {
            continue;
          }

          long size = label.Size;
          bool first = true;
          inOffset = label.Offset;
          offset = inOffset - outMoovSize;
          do
          {
            buffer = new byte[Math.Min(SIZE, size)];

            fs.Seek(inOffset, SeekOrigin.Begin);
            await fs.ReadAsync(buffer, 0, buffer.Length);
            inOffset = fs.Position;

            // On first atom check, that size field is enough
            if (first == true)
            {
              tempAtom = new Atom(buffer);
              if (tempAtom.Size != label.Size && tempAtom.Size != 1)
              {
                byte[] tempArray = BitConverter.GetBytes(label.Size);
                Array.Reverse(tempArray);
                Array.Copy(tempArray, 0, buffer, 0, 4);
              }

              first = false;
            }

            fs.Seek(offset, SeekOrigin.Begin);
            await fs.WriteAsync(buffer, 0, buffer.Length);
            offset = fs.Position;

          } while ((size -= SIZE) > 0);
        }

        if (offset == 0)
        {
          offset = outOffset;
        }
        fs.Seek(offset, SeekOrigin.Begin);
        await fs.WriteAsync(m_moov.Box, 0, m_moov.Box.Length);

        await fs.FlushAsync();
      }
      catch (Exception)
      {
        // save has failed - unrecoverable.
        return false;
      }

      return true;
    }

    private bool saveDown()
    {
      // Small modifications on moov atom
      // Need only make room for allocation
      // (From here we don't need to recover older version)

      //It's used directly from file
      try
      {
        FileStream fs = m_fileStream;

        long inOffset = fs.Length;
        AtomLabel tempLabel = m_topAtoms.Find(x => x.Id == AtomId.moov);
        long outOffset = tempLabel.Offset + tempLabel.Size;
        int outMoovSize = (int)(m_moov.Size - tempLabel.Size);
        int temp = 0;
        fs.SetLength(fs.Length + outMoovSize);
        do
        {
          temp = Math.Min(SIZE, (int)(inOffset - outOffset));
          byte[] buffer = new byte[temp];
          inOffset -= temp;

          fs.Seek(inOffset, SeekOrigin.Begin);
          fs.Read(buffer, 0, buffer.Length);

          fs.Seek(inOffset + outMoovSize, SeekOrigin.Begin);
          fs.Write(buffer, 0, buffer.Length);
        } while ((inOffset + temp) > outOffset);

        fs.Seek(tempLabel.Offset, SeekOrigin.Begin);
        fs.Write(m_moov.Box, 0, m_moov.Box.Length);

        // Addition to survive while writing uuids
        if (null != m_knownUuid && uuidsEndFile)
        {
          fs.Seek(m_uuidsOffset + outMoovSize, SeekOrigin.Begin);
          foreach (KeyValuePair<Guid, Atom> uuid in m_knownUuid)
          {
            fs.Write(uuid.Value.Box, 0, uuid.Value.Box.Length);
          }
          // Set correct length
          fs.SetLength(fs.Position);
        }

        fs.Flush();

        // UpdateMetadata only macro atoms
        setExplicitSize(fs);

        // The labels and the uuid offset follow the saved file, so a later save starts from
        // where the atoms are now.
        if (m_uuidsOffset > tempLabel.Offset) { m_uuidsOffset += outMoovSize; }
        m_topAtoms = getTopAtoms(fs);
      }
      catch (Exception)
      {
        // save has failed
        return false;
      }

      return true;
    }

    async
    private Task<bool> saveDownAsync()
    {
      /* Small modifications on moov atom
       * only need fill the ‘hole’ that it would occupy */
      /* It's used directly from our file stream */

      try
      {
        FileStream fs = m_fileStream;

        long inOffset = fs.Length;
        AtomLabel tempLabel = m_topAtoms.Find(x => x.Id == AtomId.moov);
        long outOffset = tempLabel.Offset + tempLabel.Size;
        int outMoovSize = (int)(m_moov.Size - tempLabel.Size);
        int temp = 0;
        fs.SetLength(fs.Length + outMoovSize);
        do
        {
          temp = Math.Min(SIZE, (int)(inOffset - outOffset));
          byte[] buffer = new byte[temp];
          inOffset -= temp;

          fs.Seek(inOffset, SeekOrigin.Begin);
          await fs.ReadAsync(buffer, 0, buffer.Length);

          fs.Seek(inOffset + outMoovSize, SeekOrigin.Begin);
          await fs.WriteAsync(buffer, 0, buffer.Length);
        } while ((inOffset + temp) > outOffset);

        fs.Seek(tempLabel.Offset, SeekOrigin.Begin);
        await fs.WriteAsync(m_moov.Box, 0, m_moov.Box.Length);

        // Addition to survive while writing uuids
        if (null != m_knownUuid && uuidsEndFile)
        {
          fs.Seek(m_uuidsOffset + outMoovSize, SeekOrigin.Begin);
          foreach (KeyValuePair<Guid, Atom> uuid in m_knownUuid)
          {
            await fs.WriteAsync(uuid.Value.Box, 0, uuid.Value.Box.Length);
          }
          // Set correct length
          fs.SetLength(fs.Position);
        }

        await fs.FlushAsync();

        // UpdateMetadata only macro atoms
        await setExplicitSizeAsync(fs);

        // The labels and the uuid offset follow the saved file, so a later save starts from
        // where the atoms are now.
        if (m_uuidsOffset > tempLabel.Offset) { m_uuidsOffset += outMoovSize; }
        m_topAtoms = getTopAtoms(fs);
      }
      catch (Exception)
      {
        // save has failed
        return false;
      }

      return true;
    }

    private List<AtomLabel> getTopAtoms(Stream fileStream)
    {
      List<AtomLabel> topAtoms = new List<AtomLabel>();
      AtomLabel tempLabel = null;

      long offset = 0;
      byte[] buffer = new byte[16];
      UInt32 size = 0;

      while (offset < fileStream.Length)
      {
        try
        {
          fileStream.Seek(offset, SeekOrigin.Begin);
          fileStream.Read(buffer, 0, 16);
        }
        catch (Exception) { }

        Atom tempAtom = new Atom(buffer);

        size = tempAtom.Size;
        if (tempAtom.Size == 0 || (offset + tempAtom.Size) > fileStream.Length)
        {
          size = (uint)(fileStream.Length - offset);
        }
        // 64-bit Large Size
        else if (tempAtom.Size == 1)
        {
          Array.Reverse(buffer, 8, 8);
          UInt64 largeSize = BitConverter.ToUInt64(buffer, 8);
          UInt64 remaining = (UInt64)(fileStream.Length - offset);
          if (largeSize < 16 || largeSize > remaining)
          {
            // Large size cannot be used, atom extends to end of file
            largeSize = remaining;
          }
          size = (uint)largeSize;
          if (size == 0)
          {
            size = (uint)remaining;
          }
          // The next atom starts after the whole 64-bit size, though the label keeps its low 32
          // bits.
          offset += (long)largeSize - size;
        }

        tempLabel = new AtomLabel
        {
          Id = tempAtom.Id, 
          ParentId = AtomId.none, 
          Size = size, 
          Offset = offset
        };
        topAtoms.Add(tempLabel);

        offset += size;
      }

      return topAtoms;
    }

    private Atom loadAtom(AtomLabel label, bool all = true)
    {
      m_fileStream.Seek(label.Offset, SeekOrigin.Begin);
      int size = (all ? (int)label.Size : 8);
      byte[] content = new byte[size];
      Int64 count = m_fileStream.Read(content, 0, size);
      return new Atom(content);
    }

    /// <summary>
    /// Set timestamps to the Metadata
    /// </summary>
    /// <param name="dateTime"></param>
    /// <returns></returns>
    private bool setDateTime(TimeStampType which, DateTime dateTime)
    {
      if (null == m_mvhd)
      {
        // Doesn't exist.. shouldn't happen
        return false;
      }

      var content = new Dictionary<string, object>
            {                       
                {"which", which},
                {"dateTime", dateTime},
            };
      if (!m_mvhd.SetContent(content))
      {
        return false;
      }

      m_moov.SetSubAtom(m_mvhd);

      return true;
    }

    async
    private Task<IRandomAccessStream> readStream(string videoPath)
    {
      StorageFile file = await StorageFile.GetFileFromPathAsync(videoPath);
      return await file.OpenAsync(FileAccessMode.Read);
    }

    /// <summary>
    /// True when no other top atom follows the first known uuid atom, so the uuids can be
    /// rewritten, and the file cut after them, without overwriting the atoms that follow.
    /// </summary>
    private bool uuidsEndFile
    {
      get { return !m_topAtoms.Exists(x => x.Id != AtomId.uuid && x.Offset > m_uuidsOffset); }
    }

    private bool needTimeCompensation(DateTime datetime)
    {
      bool isGDR1 = m_uuid != null && m_uuid.GetUuid().Equals(GDR1uuid);
      // Handle only mp42 cases but not guide application videos (GDR1 uuid)
      // Detection done also with language.
      string language = (string)GetMetadata(AtomId._cswr);
      bool isGuideApp = !string.IsNullOrEmpty(language) && language.Equals("eng01");
      return (Filetype == FileType.MP42 &&
              !isGDR1 &&
              !isGuideApp &&
              IsTimeStampValid(datetime));
    }
    #endregion
  }
}
