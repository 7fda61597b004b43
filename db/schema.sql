-- Quantum Fast Sell ERP (QuantumErp) and system (QuantumSistem) database tables read or written by 001, 002 and 003.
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
    Turu INT NULL,
    SirketKodu NVARCHAR(10) NULL,
    AmbarId INT NULL,
    GenelToplam DECIMAL(18,4) NULL,
    DovizTuru INT NULL,
    DovizKuru DECIMAL(18,4) NULL,
    DovizGenelToplam DECIMAL(18,4) NULL,
    EklemeZamani DATETIME NULL
);

CREATE TABLE BelgeDetaylari (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    BelgeId INT NULL,
    MalzemeId INT NULL,
    Aciklama NVARCHAR(250) NULL,
    Miktar DECIMAL(18,4) NULL,
    BrmFiyati DECIMAL(18,4) NULL,
    KdvOran DECIMAL(18,4) NULL,
    GenelTutar DECIMAL(18,4) NULL,
    DovizTuru INT NULL,
    DovizGenelTutar DECIMAL(18,4) NULL
);

CREATE TABLE Malzemeler (
    MalzemeId INT IDENTITY(1,1) PRIMARY KEY,
    Adi NVARCHAR(250) NULL,
    Kategorikodu NVARCHAR(50) NULL,
    AltKategorikodu NVARCHAR(50) NULL,
    GrupKodu NVARCHAR(50) NULL,
    Kdv DECIMAL(18,4) NULL,
    FiyatS5 DECIMAL(18,4) NULL
);

CREATE TABLE BelgeParcaliTahsilatlari (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    BelgeId INT NULL,
    SirketKodu NVARCHAR(10) NULL,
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
