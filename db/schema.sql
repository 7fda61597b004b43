-- Quantum Fast Sell ERP (QuantumErp) and system (QuantumSistem) database tables read or written by BranoRen, Quantum Fast Sell Prinono and Quantum Fast Sell Odeme.
USE [QuantumErp];

CREATE TABLE YazarKasaPoslar (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    Adi NVARCHAR(100) NULL,
    KasaKodu INT NULL,
    OkcSeriNo NVARCHAR(50) NULL,
    CihazId NVARCHAR(50) NULL,
    PosTuru INT NULL,
    Ip NVARCHAR(50) NULL,
    Port NVARCHAR(10) NULL
);

CREATE TABLE RestaurantOdemeGorevleri (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    BelgeId INT NULL,
    PosId INT NULL,
    Nakit BIT NULL,
    SadeceIptal BIT NULL,
    Basarili BIT NULL,
    Hatali BIT NULL,
    BasariliTutar DECIMAL(18,4) NULL,
    Efatura BIT NULL,
    FaturaTipi INT NULL,
    FaturaNo NVARCHAR(50) NULL,
    TckVkno NVARCHAR(20) NULL
);

CREATE TABLE Belgeler (
    BelgeId INT IDENTITY(1,1) PRIMARY KEY,
    No NVARCHAR(50) NULL,
    BelgeNo NVARCHAR(50) NULL,
    Turu INT NULL,
    Tarih DATETIME NULL,
    Vade DATETIME NULL,
    Aciklama NVARCHAR(500) NULL,
    SirketKodu NVARCHAR(50) NULL,
    BolumKodu NVARCHAR(50) NULL,
    PlasiyerId INT NULL,
    CariId INT NULL,
    AmbarId INT NULL,
    AdisyonId INT NULL,
    Brut DECIMAL(18,4) NULL,
    Net DECIMAL(18,4) NULL,
    Kdv DECIMAL(18,4) NULL,
    Isk DECIMAL(18,4) NULL,
    GenelIskTutar1 DECIMAL(18,4) NULL,
    GenelToplam DECIMAL(18,4) NULL,
    Masraf DECIMAL(18,4) NULL,
    DovizTuru INT NULL,
    DovizKuru DECIMAL(18,4) NULL,
    DovizGenelToplam DECIMAL(18,4) NULL,
    Durumu INT NULL,
    PerakendeDurumu INT NULL,
    EAdisyon BIT NULL,
    GibeGonderildi BIT NULL,
    OdemeTipi INT NULL,
    OdemeTipiYazi NVARCHAR(100) NULL,
    Ozelkod NVARCHAR(100) NULL,
    EklemeZamani DATETIME NULL,
    EkleyenKullaniciAdiSoyadi NVARCHAR(100) NULL,
    EkleyenKullaniciId INT NULL
);

CREATE TABLE BelgeDetaylari (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    BelgeId INT NULL,
    MalzemeId INT NULL,
    Aciklama NVARCHAR(250) NULL,
    Barkod NVARCHAR(50) NULL,
    Brm NVARCHAR(20) NULL,
    Miktar DECIMAL(18,4) NULL,
    AnaMiktari DECIMAL(18,4) NULL,
    BrmCarpani DECIMAL(18,4) NULL,
    BrmSira INT NULL,
    BrmFiyati DECIMAL(18,4) NULL,
    Brut DECIMAL(18,4) NULL,
    Net DECIMAL(18,4) NULL,
    KdvOran DECIMAL(18,4) NULL,
    Kdv DECIMAL(18,4) NULL,
    GenelTutar DECIMAL(18,4) NULL,
    Isk1 DECIMAL(18,4) NULL,
    Isk2 DECIMAL(18,4) NULL,
    Isk3 DECIMAL(18,4) NULL,
    Isk4 DECIMAL(18,4) NULL,
    Isk5 DECIMAL(18,4) NULL,
    Isk6 DECIMAL(18,4) NULL,
    Isk7 DECIMAL(18,4) NULL,
    Isk8 DECIMAL(18,4) NULL,
    IskTutari DECIMAL(18,4) NULL,
    Isk1Tutar DECIMAL(18,4) NULL,
    Isk2Tutar DECIMAL(18,4) NULL,
    Isk3Tutar DECIMAL(18,4) NULL,
    Isk4Tutar DECIMAL(18,4) NULL,
    Isk5Tutar DECIMAL(18,4) NULL,
    Isk6Tutar DECIMAL(18,4) NULL,
    Isk7Tutar DECIMAL(18,4) NULL,
    Isk8Tutar DECIMAL(18,4) NULL,
    DovizTuru INT NULL,
    DovizKuru DECIMAL(18,4) NULL,
    DovizBirimFiyat DECIMAL(18,4) NULL,
    DovizGenelTutar DECIMAL(18,4) NULL,
    Tarih DATETIME NULL,
    KayitTarihi DATETIME NULL,
    No NVARCHAR(50) NULL,
    Turu INT NULL,
    SirketKodu NVARCHAR(50) NULL,
    BolumKodu NVARCHAR(50) NULL,
    AmbarKodu NVARCHAR(50) NULL,
    AmbarFisAltSatiri BIT NULL,
    GirisCikisKodu INT NULL,
    PlasiyerId INT NULL,
    CariHesapId INT NULL,
    CariHesapSubeId INT NULL
);

CREATE TABLE Malzemeler (
    MalzemeId INT IDENTITY(1,1) PRIMARY KEY,
    Adi NVARCHAR(250) NULL,
    Kategorikodu NVARCHAR(50) NULL,
    AltKategorikodu NVARCHAR(50) NULL,
    GrupKodu NVARCHAR(50) NULL,
    Kdv DECIMAL(18,4) NULL,
    FiyatS5 DECIMAL(18,4) NULL,
    Brm1 NVARCHAR(20) NULL,
    EticaretBarkod1 NVARCHAR(50) NULL
);

CREATE TABLE MalzemeBarkodlari (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    MalzemeId INT NULL,
    Barkod NVARCHAR(50) NULL,
    BirimSira INT NULL
);

CREATE TABLE BelgeParcaliTahsilatlari (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    BelgeId INT NULL,
    SirketKodu NVARCHAR(50) NULL,
    OdemeTipi INT NULL,
    OdemeTipiYazi NVARCHAR(100) NULL,
    DovizTuru INT NULL,
    DovizTuruYazi NVARCHAR(10) NULL,
    DovizKuru DECIMAL(18,4) NULL,
    DovizTutar DECIMAL(18,4) NULL,
    CariKasaKodu NVARCHAR(50) NULL,
    CariPosKodu NVARCHAR(50) NULL
);

CREATE TABLE MalzemeAmbarlari (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    SirketKodu NVARCHAR(50) NULL,
    AmbarKodu NVARCHAR(50) NULL
);

CREATE TABLE PerakendeOdemeTipleri (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    OdemeTipi INT NULL,
    DovizTipi INT NULL,
    AmbarKodu NVARCHAR(50) NULL,
    Aciklama NVARCHAR(100) NULL,
    KasaKodu NVARCHAR(50) NULL,
    PosKodu NVARCHAR(50) NULL
);

CREATE TABLE RestaurantOdemeTipleri (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    OkcSeriNo NVARCHAR(50) NULL,
    PosKodu NVARCHAR(50) NULL,
    Aciklama NVARCHAR(100) NULL,
    OdemeTipi INT NULL,
    KasaKodu NVARCHAR(50) NULL
);

CREATE TABLE RestaurantAdisyonlar (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    OkcSeriNo NVARCHAR(50) NULL,
    MasaId INT NULL,
    SirketKodu NVARCHAR(50) NULL,
    BolumKodu NVARCHAR(50) NULL,
    AdisyonAcanKullaniciId INT NULL,
    AcilisZaman DATETIME NULL,
    GizliBelge BIT NULL,
    PaketMusterisi BIT NULL,
    PaketMusteriId INT NULL,
    Kapatildi BIT NULL,
    KapanisZaman DATETIME NULL,
    KapanisBelgeId INT NULL,
    KapanisOdemeTipi INT NULL,
    KapanisOdemeTipiAdi NVARCHAR(100) NULL,
    RestOdemeTipId INT NULL,
    OdemeTutari DECIMAL(18,4) NULL,
    OdemeTutariKart DECIMAL(18,4) NULL,
    OdemeTutariNakit DECIMAL(18,4) NULL,
    OdemeTutariDiger DECIMAL(18,4) NULL,
    AdisyonKapatanKullaniciAdi NVARCHAR(100) NULL,
    AdisyonKapatanKullaniciIId INT NULL,
    IptalEdildi BIT NULL,
    IptalNedeni NVARCHAR(250) NULL,
    IptalEden NVARCHAR(100) NULL,
    GibeGonderildi BIT NULL,
    EAdsiyonNo NVARCHAR(50) NULL,
    EAdisyonSession NVARCHAR(50) NULL,
    AdisyonYazildi BIT NULL,
    AdisyonYazdiran NVARCHAR(100) NULL,
    AdisyonYazmaZamani DATETIME NULL
);

CREATE TABLE RestaurantAdisyonDetay (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    AdisyonId INT NULL,
    MalzemeId INT NULL,
    Fiyat DECIMAL(18,4) NULL,
    Miktar DECIMAL(18,4) NULL,
    KdvOran DECIMAL(18,4) NULL,
    KdvTutar DECIMAL(18,4) NULL,
    Net DECIMAL(18,4) NULL,
    Genel DECIMAL(18,4) NULL,
    IndirimOran DECIMAL(18,4) NULL,
    IndirimTutar DECIMAL(18,4) NULL,
    IadeEdildi BIT NULL,
    IkramEdildi BIT NULL,
    IkramNotu NVARCHAR(250) NULL,
    OzellikAciklama NVARCHAR(250) NULL
);

CREATE TABLE RestaurantMasalar (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    Adi NVARCHAR(100) NULL,
    GrupKodu NVARCHAR(50) NULL,
    AmbarKodu NVARCHAR(50) NULL
);

CREATE TABLE RestaurantPaketMusterileri (
    Id INT IDENTITY(1,1) PRIMARY KEY
);

CREATE TABLE RestaurantYazdirmalari (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    YaziciAdi NVARCHAR(100) NULL,
    YazdirilacakBelgeTuru INT NULL,
    YazdirilacakBelgeId INT NULL,
    Yazdiran NVARCHAR(100) NULL,
    YazdirmaZamani DATETIME NULL,
    Basarili BIT NULL
);

CREATE TABLE EAdisyon (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    ProfileID NVARCHAR(50) NULL,
    UUID NVARCHAR(50) NULL,
    No NVARCHAR(50) NULL,
    TarihSaat DATETIME NULL,
    IssueDate DATETIME NULL,
    TypeCode NVARCHAR(50) NULL,
    AliciVkno NVARCHAR(20) NULL,
    AliciUnvani NVARCHAR(250) NULL,
    TaxInclusiveAmount DECIMAL(18,4) NULL,
    PayableAmount DECIMAL(18,4) NULL,
    TaxExclusiveAmount DECIMAL(18,4) NULL,
    SirketKodu NVARCHAR(50) NULL,
    GibeGonderildi BIT NULL,
    Yazdirildi BIT NULL,
    DurumYazi NVARCHAR(100) NULL
);

CREATE TABLE Sirketler (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    SirketKodu NVARCHAR(50) NULL,
    VNo NVARCHAR(20) NULL,
    TicariUnvani NVARCHAR(250) NULL,
    EAdisyonKullanicisi BIT NULL
);

CREATE TABLE Cariler (
    CariId INT IDENTITY(1,1) PRIMARY KEY,
    Kodu NVARCHAR(50) NULL,
    Adi NVARCHAR(250) NULL,
    VergiNo NVARCHAR(20) NULL,
    SirketKodu NVARCHAR(50) NULL
);

CREATE TABLE Plasiyer (
    PlasiyerId INT IDENTITY(1,1) PRIMARY KEY,
    Kodu NVARCHAR(50) NULL,
    Adi NVARCHAR(100) NULL,
    SirketKodu NVARCHAR(50) NULL,
    Aktif BIT NULL
);

CREATE TABLE Ayarlar (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    AyarAdi NVARCHAR(100) NULL,
    AyarDegeri NVARCHAR(MAX) NULL
);

CREATE TABLE NumaraSablonu (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    ModulNo INT NULL,
    Islemtipi INT NULL,
    Onek NVARCHAR(50) NULL,
    Uzunluk INT NULL,
    No INT NULL
);

CREATE TABLE KasaKartlari (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    KasaKodu NVARCHAR(50) NULL,
    SirketKodu NVARCHAR(50) NULL
);

CREATE TABLE VisaPoslar (
    PosId INT IDENTITY(1,1) PRIMARY KEY,
    Kodu NVARCHAR(50) NULL,
    SirketKodu NVARCHAR(50) NULL,
    BankaHesapId INT NULL,
    KomisyonOrani DECIMAL(18,4) NULL
);

CREATE TABLE KasaFisleri (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    KasaId INT NULL,
    No NVARCHAR(50) NULL,
    BelgeNo NVARCHAR(50) NULL,
    Turu INT NULL,
    Durumu INT NULL,
    Tarih DATETIME NULL,
    Aciklama NVARCHAR(250) NULL,
    EkAciklama NVARCHAR(250) NULL,
    Ozelkod NVARCHAR(100) NULL,
    SirketKodu NVARCHAR(50) NULL,
    BolumKodu NVARCHAR(50) NULL,
    CariId INT NULL,
    PlasiyerId INT NULL,
    BankaHesapId INT NULL,
    CariFisId INT NULL,
    CekSenId INT NULL,
    PerakendeFisId INT NULL,
    Alacak DECIMAL(18,4) NULL,
    Borc DECIMAL(18,4) NULL,
    Toplam DECIMAL(18,4) NULL,
    DovizToplami DECIMAL(18,4) NULL,
    DovizTuru INT NULL,
    DovizKuru DECIMAL(18,4) NULL,
    EklemeZamani DATETIME NULL,
    EkleyenKullaniciAdiSoyadi NVARCHAR(100) NULL,
    EkleyenKullaniciId INT NULL
);

CREATE TABLE CariHareketFisleri (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    No NVARCHAR(50) NULL,
    BelgeNo NVARCHAR(50) NULL,
    Turu INT NULL,
    Durumu INT NULL,
    Tarih DATETIME NULL,
    Tutar DECIMAL(18,4) NULL,
    Aciklama NVARCHAR(250) NULL,
    Ozelkod NVARCHAR(100) NULL,
    SirketKodu NVARCHAR(50) NULL,
    BolumKodu NVARCHAR(50) NULL,
    CariId INT NULL,
    PlasiyerId INT NULL,
    EklemeZamani DATETIME NULL,
    EkleyenKullaniciAdiSoyadi NVARCHAR(100) NULL,
    EkleyenKullaniciId INT NULL
);

CREATE TABLE CariHareketleri (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    CariId INT NULL,
    HareketModul INT NULL,
    HareketBelgeId INT NULL,
    Turu INT NULL,
    No NVARCHAR(50) NULL,
    BelgeNo NVARCHAR(50) NULL,
    Tarih DATETIME NULL,
    KayitTarihi DATETIME NULL,
    Aciklama NVARCHAR(250) NULL,
    SirketKodu NVARCHAR(50) NULL,
    BolumKodu NVARCHAR(50) NULL,
    PlasiyerId INT NULL,
    GirisCikisKodu INT NULL,
    Borc DECIMAL(18,4) NULL,
    Alacak DECIMAL(18,4) NULL,
    Tutar DECIMAL(18,4) NULL,
    DovizTuru INT NULL,
    DovizKuru DECIMAL(18,4) NULL,
    DovizTutar DECIMAL(18,4) NULL,
    AcikTutar DECIMAL(18,4) NULL,
    PosId INT NULL,
    PerakendeFisId INT NULL
);

CREATE TABLE BankaHareketleri (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    BankaId INT NULL,
    VisaPosId INT NULL,
    KasaId INT NULL,
    BankaFisId INT NULL,
    HareketModul INT NULL,
    HareketBelgeId INT NULL,
    Turu INT NULL,
    No NVARCHAR(50) NULL,
    Tarih DATETIME NULL,
    KayitTarihi DATETIME NULL,
    Aciklama NVARCHAR(250) NULL,
    SirketKodu NVARCHAR(50) NULL,
    BolumKodu NVARCHAR(50) NULL,
    CariId INT NULL,
    CariHesapNo NVARCHAR(50) NULL,
    CariIban NVARCHAR(50) NULL,
    PlasiyerId INT NULL,
    GirisCikisKodu INT NULL,
    Borc DECIMAL(18,4) NULL,
    Alacak DECIMAL(18,4) NULL,
    Tutar DECIMAL(18,4) NULL,
    Komisyon DECIMAL(18,4) NULL,
    DovizTuru INT NULL,
    DovizKuru DECIMAL(18,4) NULL,
    DovizTutar DECIMAL(18,4) NULL,
    VirmanSatirHareketi BIT NULL
);

USE [QuantumSistem];

CREATE TABLE Kullanicilar (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    KullaniciAdi NVARCHAR(50) NULL,
    AdiSoyadi NVARCHAR(100) NULL
);

