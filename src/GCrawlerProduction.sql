-- GCrawlerProduction: the tables and columns that StatUtil's SQL names.
create table eventlog (event nvarchar(4000));
create table InfoSources (ID integer identity(1,1) primary key, Name nvarchar(250), Round int, ProcessedRound int);
create table Entities (ID integer identity(1,1) primary key, BestURLID int, State int, DateImported datetime, DateUpdated datetime);
create table Jobs (ID integer identity(1,1) primary key, ForEntityID int, URL nvarchar(250), State int, ResultHash nvarchar(100),
    InfoSourceID int, JobTypeID int, Round int, Page int, IndOnPage int, ListingStatus nvarchar(100), DateCreated datetime, DateExecuted datetime);
create table JobsAttributesValues (ID integer identity(1,1) primary key, JobID int, AttributeTypeID int, Value nvarchar(4000));
create table AttributeTypes (ID integer identity(1,1) primary key, Name nvarchar(100));
create table JobTypes (ID integer identity(1,1) primary key, Name nvarchar(100));
create table JobStates (ID integer identity(1,1) primary key, Name nvarchar(100));
create table EntityStates (ID integer identity(1,1) primary key, Name nvarchar(100));
create table ListingStatus (ListingStatus nvarchar(100), Active bit);
