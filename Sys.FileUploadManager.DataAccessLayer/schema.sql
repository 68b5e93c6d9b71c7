-- The module's six tables, in T-SQL. Columns follow the SysModule enums, in their order;
-- fileDetailX, fileDetailTrash and fileDetailTrashX copy fileDetail's columns exactly,
-- since the code moves rows between them with SELECT *.
CREATE TABLE fileMain (
    fidMaxDNo int NULL,
    fimCreateUserNo int NULL,
    fimCreateDTime datetime NULL,
    fimLastViewDTime datetime NULL,
    fimPK char(32) NOT NULL,
    fimFromIP nvarchar(50) NULL,
    fimSecureFlag char(1) NULL,
    fimSecureID nvarchar(32) NULL,
    fimSecurePWD nvarchar(128) NULL,
    fimCreateUserName nvarchar(100) NULL,
    fimDescript nvarchar(500) NULL,
    fimMemo nvarchar(2000) NULL,
    CONSTRAINT PK_fileMain PRIMARY KEY (fimPK)
);
CREATE TABLE fileDetail (
    fidLength int NULL,
    fidViewCount int NULL,
    fidCreateDTime datetime NULL,
    fimPK char(32) NOT NULL,
    fidDNo char(32) NOT NULL,
    fidExtension nvarchar(50) NULL,
    fidContentType nvarchar(200) NULL,
    fidName nvarchar(500) NULL,
    fidDescript nvarchar(500) NULL,
    fidMemo nvarchar(2000) NULL,
    CONSTRAINT PK_fileDetail PRIMARY KEY (fimPK, fidDNo)
);
CREATE TABLE fileDetailX (
    fidLength int NULL,
    fidViewCount int NULL,
    fidCreateDTime datetime NULL,
    fimPK char(32) NOT NULL,
    fidDNo char(32) NOT NULL,
    fidExtension nvarchar(50) NULL,
    fidContentType nvarchar(200) NULL,
    fidName nvarchar(500) NULL,
    fidDescript nvarchar(500) NULL,
    fidMemo nvarchar(2000) NULL,
    CONSTRAINT PK_fileDetailX PRIMARY KEY (fimPK, fidDNo)
);
CREATE TABLE fileDetailTrash (
    fidLength int NULL,
    fidViewCount int NULL,
    fidCreateDTime datetime NULL,
    fimPK char(32) NOT NULL,
    fidDNo char(32) NOT NULL,
    fidExtension nvarchar(50) NULL,
    fidContentType nvarchar(200) NULL,
    fidName nvarchar(500) NULL,
    fidDescript nvarchar(500) NULL,
    fidMemo nvarchar(2000) NULL,
    CONSTRAINT PK_fileDetailTrash PRIMARY KEY (fimPK, fidDNo)
);
CREATE TABLE fileDetailTrashX (
    fidLength int NULL,
    fidViewCount int NULL,
    fidCreateDTime datetime NULL,
    fimPK char(32) NOT NULL,
    fidDNo char(32) NOT NULL,
    fidExtension nvarchar(50) NULL,
    fidContentType nvarchar(200) NULL,
    fidName nvarchar(500) NULL,
    fidDescript nvarchar(500) NULL,
    fidMemo nvarchar(2000) NULL,
    CONSTRAINT PK_fileDetailTrashX PRIMARY KEY (fimPK, fidDNo)
);
CREATE TABLE fileDetailTemp (
    fidLength int NULL,
    fidCreateDTime datetime NULL,
    fimPK char(32) NOT NULL,
    fidDNo char(32) NOT NULL,
    fidExtension nvarchar(50) NULL,
    fidContentType nvarchar(200) NULL,
    fidName nvarchar(500) NULL,
    fidDescript nvarchar(500) NULL,
    fidMemo nvarchar(2000) NULL,
    CONSTRAINT PK_fileDetailTemp PRIMARY KEY (fimPK, fidDNo)
);
