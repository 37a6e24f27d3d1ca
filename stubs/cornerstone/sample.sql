-- Sample Cornerstone clients for the stand-in: C101 has an empty number, C102 is inactive and C103
-- has one number more than the phone fields and USERDEF1 to USERDEF5 hold.
SET client_min_messages = warning;
DROP TABLE IF EXISTS CLIENT;
DROP TABLE IF EXISTS CLIPHONE;
CREATE TABLE CLIENT (CLIENTID varchar(20) PRIMARY KEY, FIRSTNAME varchar(30), LASTNAME varchar(30), ACTIVE integer);
CREATE TABLE CLIPHONE (CLIENTID varchar(20), PHONE varchar(20), DESCRIPTION varchar(30));
INSERT INTO CLIENT VALUES
    ('C100', 'John', 'Smith', 1),
    ('C101', 'Mary', 'Jones', 1),
    ('C102', 'Old', 'Client', 0),
    ('C103', 'Many', 'Phones', 1);
INSERT INTO CLIPHONE VALUES
    ('C100', '770-263-7111', 'Home'),
    ('C100', '770-263-7112', 'Cell'),
    ('C100', '770-263-7113', 'Work'),
    ('C100', '770-263-7114', 'Fax'),
    ('C101', '', 'Cell'),
    ('C101', '404-555-0101', 'Mobile Cell'),
    ('C102', '404-555-0200', 'Home'),
    ('C103', '678-555-0001', 'Cell'),
    ('C103', '678-555-0002', 'Cell 2'),
    ('C103', '678-555-0003', 'Spouse Cell'),
    ('C103', '678-555-0004', 'Old cell'),
    ('C103', '678-555-0005', 'Work'),
    ('C103', '678-555-0006', 'Work 2'),
    ('C103', '678-555-0007', 'Pager'),
    ('C103', '678-555-0008', 'Fax'),
    ('C103', '678-555-0009', 'Fax 2'),
    ('C103', '678-555-0010', 'Home'),
    ('C103', '678-555-0011', 'Boat'),
    ('C103', '678-555-0012', 'Boat 2');
