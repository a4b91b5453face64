;Logo=Logo.jpg
Image 72 40 120 40 "$Logo"
Text 72 100 18 "Application for life insurance"
Text 72 140 12 "Applicant: $Name, born $Born, state $State"
Text 72 160 12 "Product: $Product, premium $Premium a year"
?$Beneficiary00 Text 72 180 12 "Beneficiaries: $Beneficiary00, $Beneficiary01"
