using System;using System.Collections.ObjectModel;namespace PandaDownloader.ViewModels;public enum JobState{Waiting,Running,Completed,Failed,Cancelled}
