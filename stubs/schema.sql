-- SQL Server stand-in (see sqlserver.py): the tables that [USP_SM_GetExamMarksUploadTemplate_N] reads.
CREATE TABLE ExamSchedule (ExamScheduleID INTEGER PRIMARY KEY, ACDYearID INTEGER NOT NULL, ExamScheduleName TEXT NOT NULL);
CREATE TABLE ExamScheduleSubject (ExamScheduleID INTEGER NOT NULL REFERENCES ExamSchedule, SubjectName TEXT NOT NULL);
CREATE TABLE ExamScheduleStudent (ExamScheduleID INTEGER NOT NULL REFERENCES ExamSchedule, StudentRegNo TEXT NOT NULL);
