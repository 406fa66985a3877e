/*
 * Gives each MP4 atom name a distinct integer whose bytes spell out where the atom sits in the box
 * tree. The top byte picks a top-level atom, the second byte a child of moov, the third byte a
 * child below that, and the low byte a leaf or a field. Each nested member is built by OR-ing onto
 * its parent's value, so a parent and its descendants share their upper bytes. For example, trak
 * is 0x40200000, and elst adds 0x0200 and 0x01 to give 0x40200201.
 */
namespace MediaMetadata
{
    /// <summary>
    /// MP4 atom enums ID uint32
    /// </summary>
    public enum AtomId
    {
        /// <summary>
        /// Zero is the enum's default, so an unset AtomId reads as none rather than as any atom.
        /// </summary>
        none = 0,

        /// <summary>
        /// Top-level atoms set only the top byte and leave the lower three bytes zero; moov uses
        /// 0x40, which every member built from it shares.
        /// </summary>
        ftyp = 0x10 << 24,

        // named media atoms
        uuid = 0x71 << 24,
        free = 0x72 << 24,
        _htc = 0x73 << 24,
        mdat = 0x30 << 24,

        // required atoms
        moov = 0x40 << 24,

        // moov.mvhd
        mvhd = 0x40 << 24 | 0x10 << 16,

        // Create time - time from the epoch time (Jan 1, 1904 GMT).
        tcre = mvhd | 3,

        // Modify time - time from the epoch time (Jan 1, 1904 GMT)
        tmod = mvhd | 4,

        // Time scale 
        tsca = mvhd | 5,

        // Preview time
        tpre = mvhd | 0xb,

        // Poster time
        tpos = mvhd | 0xd,

        // Selection time
        tsel = mvhd | 0xe,

        // Current time
        tcur = mvhd | 0x10,

        // moov.trak
        trak = 0x40 << 24 | 0x20 << 16,

        // moov.trak.tkhd
        tkhd = trak | 0x01 << 8,

        // moov.trak.edts
        edts = trak | 0x02 << 8,

        // moov.trak.edts.elst
        elst = trak | 0x02 << 8 | 0x01,

        // moov.trak.mdia
        mdia = trak | 0x03 << 8,

        // moov.trak.mdia.mdhd
        mdhd = trak | 0x03 << 8 | 0x10,

        // moov.trak.mdia.minf
        minf = trak | 0x33 << 8,

        // moov.trak.mdia.minf.smhd
        smhd = trak | 0x33 << 8 | 0x10,

        // moov.trak.mdia.minf.dinf
        dinf = trak | 0x33 << 8 | 0x20,

        // moov.trak.mdia.minf.dinf.dref
        dref = trak | 0x33 << 8 | 0x20 | 1,

        // moov.trak.mdia.minf.stbl
        stbl = trak | 0x33 << 8 | 0x30,

        // moov.trak.mdia.minf.stbl.stsd
        stsd = trak | 0x33 << 8 | 0x30 | 1,

        // moov.trak.mdia.minf.stbl.stts
        stts = trak | 0x33 << 8 | 0x30 | 2,

        // moov.trak.mdia.minf.stbl.stsz
        stsz = trak | 0x33 << 8 | 0x30 | 3,

        // moov.trak.mdia.minf.stbl.stsc
        stsc = trak | 0x33 << 8 | 0x30 | 4,

        // moov.trak.mdia.minf.stbl.stco
        stco = trak | 0x33 << 8 | 0x30 | 5,

        // moov.trak.mdia.minf.stbl.stss
        stss = trak | 0x33 << 8 | 0x30 | 6,

        // moov.udta
        udta = 0x40 << 24 | 0x90 << 16,

        /// <summary>
        /// Children of udta are numbered in the third byte from 0x01 upward; 0x1E is not used, so
        /// _cswr is 0x1F and _cwrt is 0x20.
        /// </summary>
        _carg = udta | 0x01 << 8,
        _cark = udta | 0x02 << 8,
        _ccok = udta | 0x03 << 8,
        _ccom = udta | 0x04 << 8,
        _ccpy = udta | 0x05 << 8,
        _cday = udta | 0x06 << 8,
        _cdir = udta | 0x07 << 8,
        _ced1 = udta | 0x08 << 8,
        _cfmt = udta | 0x09 << 8,
        _cinf = udta | 0x0A << 8,
        _cisr = udta | 0x0B << 8,
        _clab = udta | 0x0C << 8,
        _clal = udta | 0x0D << 8,
        _cmak = udta | 0x0E << 8,
        _cmal = udta | 0x0F << 8,
        _cnak = udta | 0x10 << 8,
        _cnam = udta | 0x11 << 8,
        _cpdk = udta | 0x12 << 8,
        _cphg = udta | 0x13 << 8,
        _cprd = udta | 0x14 << 8,
        _cprf = udta | 0x15 << 8,
        _cprk = udta | 0x16 << 8,
        _cprl = udta | 0x17 << 8,
        _creq = udta | 0x18 << 8,
        _csnk = udta | 0x19 << 8,
        _csnm = udta | 0x1A << 8,
        _csrc = udta | 0x1B << 8,
        _cswf = udta | 0x1C << 8,
        _cswk = udta | 0x1D << 8,
        _cswr = udta | 0x1F << 8,
        _cwrt = udta | 0x20 << 8,

        AllF = udta | 0x21 << 8,
        hinf = udta | 0x22 << 8,
        hnti = udta | 0x23 << 8,
        name = udta | 0x24 << 8,
        tnam = udta | 0x25 << 8,
        tagc = udta | 0x26 << 8,

        /// <summary>
        /// LOOP and loop are separate members because enum names are case sensitive; loop sets low
        /// byte 0x1 under LOOP's 0x40902700.
        /// </summary>
        LOOP = udta | 0x27 << 8,
        loop = udta | 0x27 << 8 | 0x1,

        ptv = udta | 0x28 << 8,

        SelO = udta | 0x29 << 8,

        WLOC = udta | 0x2A << 8,
        _cxyz = udta | 0x30 << 8,

        /// <summary>
        /// geox, geoy and geoz take low bytes 1 to 3 beneath _cxyz's third byte 0x30, as appn, appv
        /// and appg do beneath app_'s 0x40.
        /// </summary>
        geox = udta | 0x30 << 8 | 0x1,
        geoy = udta | 0x30 << 8 | 0x2,
        geoz = udta | 0x30 << 8 | 0x3,
        app_ = udta | 0x40 << 8,
        appn = udta | 0x40 << 8 | 0x1, // app name
        appv = udta | 0x40 << 8 | 0x2, // app version
        appg = udta | 0x40 << 8 | 0x3, // app guid

        // moov.meta
        meta = udta | 0x50 << 8,

        // moov.meta.hdlr
        hdlr = udta | 0x51 << 8,
        /// <summary>
        /// hver through hcnm number fields 1 to 8 in the low byte under hdlr, which, like meta and
        /// ilst, is built from udta's value and so carries udta's 0x4090 upper bytes.
        /// </summary>
        hver = udta | 0x51 << 8 | 0x1,
        hflg = udta | 0x51 << 8 | 0x2,
        hcty = udta | 0x51 << 8 | 0x3,
        hcst = udta | 0x51 << 8 | 0x4,
        hcma = udta | 0x51 << 8 | 0x5,
        hcfg = udta | 0x51 << 8 | 0x6,
        hcfm = udta | 0x51 << 8 | 0x7,
        hcnm = udta | 0x51 << 8 | 0x8,

        // moov.meta.ilst
        ilst = udta | 0x53 << 8,

        /// <summary>
        /// Xtra takes third byte 0x60, the highest of the values built from udta.
        /// </summary>
        Xtra = udta | 0x60 << 8
    }
}
