// Stands in for the Prinono GMP3 device SDK (vendor code, PrinonoExt.Net.dll): the codes, states and records the
// payment service passes to and reads from the simulated device in PrinonoExt.cs. Amounts are in kurus.
namespace Prinono
{
    public enum PrinonoExtError
    {
        PrinonoNoError = 0,
        PrinonoConnectionError = 1,
        PrinonoInvalidParameterError = 2,
        PrinonoInvalidOperationError = 3,
        PrinonoSaleInProgress = 4
    }

    public enum PrinonoEcrState
    {
        MainMenu,
        SaleMenu,
        SaleInvoiceMenu,
        LostMemory,
        LimitManagementDayPassed,
        PrintingError,
        ECRSuspended
    }

    public enum PrinonoEcrSaleState
    {
        None,
        SaleStarted,
        SaleCancelled
    }

    public enum PaymentType
    {
        PrinonoCashPaymentType,
        PrinonoCreditCardPaymentType
    }

    public enum Unit
    {
        PrinonoPiece
    }

    public enum InvoiceType
    {
        Basit,
        Ekort,
        Bilet
    }

    public enum CustomerNoType
    {
        Vkn,
        Tckn
    }

    public struct PrinonoEcrSaleItem
    {
        public string name;
        public ulong unitPrice;
        // Quantity x 1000; SectionData returns the section's VAT rate x 100 here.
        public uint multiplier;
        public byte discountRate;
        public ulong discountAmount;
        public byte section;
        public Unit unit;
    }

    public struct PrinonoEcrMultipleSaleItems
    {
        public ushort count;
        public PrinonoEcrSaleItem[] items;

        public PrinonoEcrMultipleSaleItems(ushort count)
        {
            this.count = count;
            items = new PrinonoEcrSaleItem[10];
        }
    }

    public struct PrinonoEcrSaleTotals
    {
        public ulong totalAmount;
        public ulong amountToPay;
        public ulong cashPaymentAmount;
        public ulong creditCardPaymentAmount;
        public uint itemCount;
    }

    public struct PrinonoAcquirerPayment
    {
        public uint id;
        public ulong amount;
    }

    public struct PrinonoCreditCardPayment
    {
        public uint totalCount;
        public ulong totalAmount;
        public PrinonoAcquirerPayment[] acquires;
    }

    public struct PrinonoEcrSaleTotalsExt
    {
        public PrinonoCreditCardPayment creditCardPayment;
    }

    public struct PrinonoSaleReceipt
    {
        public uint receiptNo;
        public uint zNo;
        public uint eruNo;
        public int dateTime;

        public PrinonoSaleReceipt(uint receiptNo, uint zNo, uint eruNo, int dateTime)
        {
            this.receiptNo = receiptNo;
            this.zNo = zNo;
            this.eruNo = eruNo;
            this.dateTime = dateTime;
        }
    }

    public struct PrinonoInvoiceData
    {
        public InvoiceType invoiceType;
        public CustomerNoType noType;
        public string customerNo;
        public string invoiceNo;
        public byte slipCount;
        public byte printDeliveryNote;
    }
}
